/*
 * Releases objects a caller has finished with and forces the garbage collector to reclaim memory.
 * Each non-null argument is disposed if it implements IDisposable. Collections then run before and
 * after waiting for pending finalizers, and the argument array's slots are set to null in between.
 */
using System;

namespace AlleTec.ImageLibrary
{
    public static class GCHelper
    {
        /// <summary>
        /// Calls dispose on the objects passed in and calls GC.Collect()
        /// byte[] and bitmap must be cast as objects to use this function:
        /// 
        /// eg: GCHelper.Collect((object)someBitmap);
        /// 
        /// </summary>
        /// <param name="objs"></param>
        public static void Collect(params object[] objs)
        {
            for (int i = 0; i < objs.Length; i++)
            {
                object objToCollect = objs[i];

                if (objToCollect != null)
                {
                    if (objToCollect is IDisposable)
                    {
                        ((IDisposable)objToCollect).Dispose();
                    }

                    GC.ReRegisterForFinalize(objToCollect);
                }
            }

            GC.Collect();
            GC.Collect();

            GC.WaitForPendingFinalizers();

            // Clears only the slots of the params array; variables in the caller still hold their
            // own references.
            for (int i = 0; i < objs.Length; i++)
            {
                objs[i] = null;
            }
            GC.Collect();
            GC.Collect();
        }
    }
}
