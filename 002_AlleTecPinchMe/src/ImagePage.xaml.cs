/*
 * Lets the user pick or take a photo, shows it, and turns two-finger gestures into a pinch or
 * bulge distortion of a circular area of the picture. A 50 ms timer polls the XNA touch panel.
 * While two fingers are down it tracks a square around them. When they lift, it derives a pinch
 * strength and a selection rectangle in image pixels and queues ImagePinch.Run on the thread pool,
 * and SetNewImage then copies the result into a fresh bitmap on the UI thread. The timer, the
 * worker threads and the app bar buttons share the flags _pinchInProgress, _applyingPinch, _saving
 * and zoomMode. Trial mode allows two pinches and blocks saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using MultiTouch.Behaviors.Silverlight4;
using AlleTec.ImageLibrary;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Controls;
using System.Threading;
using System.ComponentModel;
using System.Windows.Interactivity;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace AlleTec.PinchMe
{
	public partial class ImagePage : PhoneApplicationPage
	{
		#region fields

		/// <summary>
		/// Popup hosting the small marker dot drawn at the centre of the finger square.
		/// </summary>
		private Popup _ellipseContainer;
		private string _originalFileName = "";
		private WriteableBitmap _Img;
		private Ellipse _markerEllipse;
		private ImagePinch _pinch;
		private PhotoChooserTask _task;
		private DispatcherTimer _Dt;

		private int pinchCount = 0;

		private Stream _imageStream;
		private Point _centerImage;

		/// <summary>
		/// Screen-space square spanning the two fingers, which both the marker and
		/// CalcSelectionRectangle read.
		/// </summary>
		private Rect _ellipseRectangle;

		private bool _pinchInProgress = false;
		private double _pinchStartDistance = 0;
		/// <summary>
		/// Signed strength passed to ImagePinchParams; after a gesture it lies between -0.5 and
		/// 0.5.
		/// </summary>
		private double _pinchStrength = .5;
		private double _currentPinchDistance = 0;

		/// <summary>
		/// Set from the moment a worker is queued until it finishes; blocks a second queue, undo
		/// and reset, and hides the marker.
		/// </summary>
		private bool _applyingPinch = false;
		private bool _saving = false;

		private const string SettingsFile = "settings.dat";

		/// <summary>
		/// Selection in image pixel coordinates handed to ImagePinch.Run.
		/// </summary>
		private Rect _selectionRectangle;
		private bool zoomMode = false;

		private BackgroundWorker _saveImageWorker;

		/// <summary>
		/// Alternates between the first arrival, which launches the camera or chooser, and the next
		/// arrival, which returns from it.
		/// </summary>
		private bool _loadingPicture = false;

		/// <summary>
		/// Only selects which error message a cancelled task shows.
		/// </summary>
		private bool _pictureTakeMode = false;

		private bool leaktest = false;
		#endregion

		public ImagePage()
		{
			InitializeComponent();
			InitializeMarker();
		}

		/// <summary>
		/// Shared Completed handler for the camera and chooser tasks; on success it decodes the
		/// photo, builds the ImagePinch state, starts the polling timer and centres the image.
		/// </summary>
		void task_Completed(object sender, PhotoResult e)
		{
			if (e.TaskResult == TaskResult.OK && e.Error == null)
			{
				_originalFileName = e.OriginalFileName;
				Stream stream = e.ChosenPhoto;
				if (stream != null)
				{
					_imageStream = stream;
					stream.Position = 0; //reset stream before reading it

					pinchCount = 0;
					_Img = null;
					// A zero-sized bitmap is sized by SetSource from the decoded stream.
					_Img = new WriteableBitmap(0, 0);
					_Img.SetSource(stream);
					// ImagePinch takes the pixel array with height before width.
					_pinch = new ImagePinch(_Img.Pixels, _Img.PixelHeight, _Img.PixelWidth);
					image1.Source = _Img;
					
					stream.Dispose(); // dispose the stream now, because its no longer used
					stream = null;

					// A new timer is made for each loaded picture; OnNavigatedFrom stops and
					// unhooks it.
					_Dt = new DispatcherTimer();
					_Dt.Interval = new TimeSpan(0, 0, 0, 0, 50);
					_Dt.Tick += _Dt_Tick;
					_Dt.Start();
				}
				
				#region CenterImageElement
				{
					var behaviors =
						Interaction.GetBehaviors(this.image1)
						.OfType<MultiTouchBehavior>();
					var multiTouch = behaviors.FirstOrDefault();
					if (multiTouch != null)
					{
						// Translate and scale are switched on around the Move call, then set back
						// to match zoomMode.
						multiTouch.IsTranslateEnabled = true;
						multiTouch.IsScaleEnabled = true;
						// Portrait images widen the value given to Move, e.g. 600x800 pixels on a
						// 480-wide panel gives 1.333 and 240 * 1.333 = 320.
						double heightRatio = (double)_Img.PixelHeight / _Img.PixelWidth;
						double width = this.ContentPanel.RenderSize.Width / 2;
						if (heightRatio > 1)
						{
							width *= heightRatio;
						}
						
						multiTouch.Move(new Point(this.ContentPanel.RenderSize.Width / 2, this.ContentPanel.RenderSize.Height / 2), 0, width);

						multiTouch.IsTranslateEnabled = zoomMode;
						multiTouch.IsScaleEnabled = zoomMode;

						// Screen centre of the image, used by CalcSelectionRectangle to map
						// touches to pixels.
						this._centerImage = new Point(multiTouch.CenterX, multiTouch.CenterY);
					}
				}
				#endregion
			}
			else if (e.TaskResult == TaskResult.Cancel)
			{
				// On cancel, reading the first media library thumbnail is the check; if it throws,
				// an error appears, and only the chooser path navigates back.
				var mediaLibrary = new MediaLibrary();
				var pictures = mediaLibrary.Pictures;
				
				try
				{
					if (pictures.Count > 0)
 						pictures[0].GetThumbnail();
				}
				catch (Exception)
				{
					if (_pictureTakeMode)
					{
						MessageBox.Show("Could not start camera!" + Environment.NewLine +
						                "Make sure that your phone is disconnected from the computer.", "Error", MessageBoxButton.OK);
					}
					else
					{
						MessageBox.Show("Could not opet pictures hub!" + Environment.NewLine +
						                "Make sure that your phone is disconnected from the computer.", "Error", MessageBoxButton.OK);
						NavigationService.GoBack();
					}
				}
			}
		}

		private void _Dt_Tick(object sender, EventArgs e)
		{
			HandleInputMultiTouch();
		}


		/// <summary>
		/// Squared Euclidean distance, e.g. (0,0) and (3,4) give 25.
		/// </summary>
		double GetDistanceSqr(double x1, double y1, double x2, double y2)
		{
			return Math.Pow(Math.Abs(x2 - x1), 2) + Math.Pow(Math.Abs(y2 - y1), 2);
		}

		void InitializeMarker()
		{
			// 10x10 half-transparent red dot.
			_markerEllipse = new Ellipse()
			                 	{
			                 		Fill = new SolidColorBrush(Colors.Red),
			                 		Opacity = 0.5,
			                 		Width = 10,
			                 		Height = 10
			                 	};
			_ellipseContainer = new Popup {Child = _markerEllipse, IsOpen = false};
		}

		public void DisplayCenterMarker()
		{
			// Centres the dot in the finger square, e.g. X 100 and width 200 give 100 + (200 - 10)
			// / 2 = 195.
			_ellipseContainer.HorizontalOffset = _ellipseRectangle.X + (_ellipseRectangle.Width - _markerEllipse.Width) / 2;
			_ellipseContainer.VerticalOffset = _ellipseRectangle.Y + (_ellipseRectangle.Height - _markerEllipse.Height) / 2;
			_ellipseContainer.IsOpen = true;
		}
		public void HideCenterMarker()
		{
			_ellipseContainer.IsOpen = false;
		}


		/// <summary>
		/// Runs on every tick: zoom mode cancels any gesture, two or more touches update the finger
		/// square, and dropping below two touches finishes a running gesture and queues the pinch.
		/// </summary>
		void HandleInputMultiTouch()
		{
			try
			{
				var collection = TouchPanel.GetState();
				if (zoomMode)
				{
					_pinchInProgress = false;
					HideCenterMarker();
					return;
				}
				if (collection.Count < 2)
				{
					HideCenterMarker();
					if (_pinchInProgress)
					{
						// The end/start distance ratio maps shrinking fingers to a positive
						// strength and spreading fingers to a negative one, e.g. 200 to 100 gives
						// cos(pi/4)/2 ≈ 0.354, and 100 to 250 gives 2.5 - 1 capped to 1, halved
						// and negated to -0.5.
						_pinchStrength = _currentPinchDistance / _pinchStartDistance;
						if (_pinchStrength < 1)
							_pinchStrength = Math.Cos(Math.PI / 2 * _pinchStrength) / 2;
						else
						{
							_pinchStrength--;
							if (_pinchStrength > 1)
								_pinchStrength = 1;
							_pinchStrength = _pinchStrength / 2;
							_pinchStrength = -_pinchStrength;
						}
						_pinchInProgress = false;

						var newSelectionRectangle = CalcSelectionRectangle();
                       
						// A wider new selection replaces the old one; otherwise the old size is
						// kept and recentred on the new centre, e.g. old width 300 and new width
						// 200 shift X to newX - 50.
						if (newSelectionRectangle.Width > _selectionRectangle.Width)
						{
							_selectionRectangle = newSelectionRectangle;
						}
						else
						{
							_selectionRectangle.X = newSelectionRectangle.X - (_selectionRectangle.Width - newSelectionRectangle.Width) / 2;
							_selectionRectangle.Y = newSelectionRectangle.Y - (_selectionRectangle.Height - newSelectionRectangle.Height) / 2;
						}
                        

						// If a worker is still running, no second one is queued for this gesture.
						if (!_applyingPinch)
						{
							_applyingPinch = true;
							ThreadPool.QueueUserWorkItem(PinchImage);
						}
					}
					return;
				}

				Point p1 = new Point();
				Point p2 = new Point();

				p1.X = collection[0].Position.X;
				p1.Y = collection[0].Position.Y;
				p2.X = collection[1].Position.X;
				p2.Y = collection[1].Position.Y;

				// Distance is truncated to an int, e.g. (100,100) and (400,500) give 300² + 400² =
				// 250000, whose root is 500.
				int distance = (int)(Math.Pow(Math.Abs(p2.X - p1.X), 2) + Math.Pow(Math.Abs(p2.Y - p1.Y), 2));
				distance = (int)Math.Sqrt(distance);
				_currentPinchDistance = distance;

				int halfdist = distance / 2;
				var center = new Point((p2.X + p1.X) / 2, (p2.Y + p1.Y) / 2);

				// Builds a square of side distance centred between the fingers; integer halving
				// drops one pixel for odd distances.
				p1 = new Point(center.X - halfdist, center.Y - halfdist);
				p2 = new Point(center.X + halfdist, center.Y + halfdist);

				var newRect = new Rect(p1.X, p1.Y, p2.X - p1.X, p2.Y - p1.Y);
				_ellipseRectangle = newRect;
				ellipse1.Height = newRect.Height;
				ellipse1.Width = newRect.Width;
				ellipse1.Margin = new Thickness(newRect.X, newRect.Y, 0, 0);
				// The first two-finger frame fixes the start distance and the initial selection.
				if (!_pinchInProgress)
				{
					_pinchInProgress = true;
					_pinchStartDistance = distance;
					_selectionRectangle = this.CalcSelectionRectangle();
				}

				if (!_applyingPinch)
					DisplayCenterMarker();
				else
					HideCenterMarker();
			}
			catch (Exception)
			{
			}
		}

		private void ApplicationBarIconButton_Click(object sender, EventArgs e)
		{
			_task.Show();
		}

		/// <summary>
		/// Maps _ellipseRectangle into pixel coordinates, assuming the image is uniformly fitted
		/// into image1 around _centerImage; e.g. a 1200x800 image in a 480x600 control has ratio
		/// 1.5 &gt; 0.8, so scale = 2.5, and a 100-wide square covers 250 pixels. Any exception
		/// yields an empty Rect.
		/// </summary>
		Rect CalcSelectionRectangle()
		{
			try
			{
				double controlRatio, imageRatio, scale;
				controlRatio = this.image1.ActualWidth / this.image1.ActualHeight;
				imageRatio = (double)_Img.PixelWidth / _Img.PixelHeight;
				if (imageRatio > controlRatio)
					scale = _Img.PixelWidth / this.image1.ActualWidth;
				else
					scale = _Img.PixelHeight / this.image1.ActualHeight;

				double newwidth, newheight;
				newwidth = _Img.PixelWidth / scale;
				newheight = _Img.PixelHeight / scale;

				var imageRect = new Rect(_centerImage.X - newwidth / 2, _centerImage.Y - newheight / 2, newwidth, newheight);


				var pixelSelection = new
				{
					Left = (int)((_ellipseRectangle.Left - imageRect.Left) * scale),
					Top = (int)((_ellipseRectangle.Top - imageRect.Top) * scale),
					Width = (int)(_ellipseRectangle.Width * scale),
					Height = (int)(_ellipseRectangle.Height * scale),
				};

				var selection = new Rect(pixelSelection.Left, pixelSelection.Top, pixelSelection.Width, pixelSelection.Height);

				return selection;
			}
			catch (Exception)
			{
			}
			return new Rect();
		}

		/// <summary>
		/// Toggles zoom mode, swaps the first button's icon and label, lets the behavior pan and
		/// scale only in zoom mode, and re-reads the image centre.
		/// </summary>
		private void ApplicationBarIconButton_Click_1(object sender, EventArgs e)
		{
			this.zoomMode = !this.zoomMode;

			var icon = zoomMode ? "./appbar.pinck.dark.png" : "./appbar.crosshair.dark.png";
			var text = zoomMode ? "Pinch" : "Zoom";

			(ApplicationBar.Buttons[0] as ApplicationBarIconButton).IconUri = new Uri(icon, UriKind.Relative);
			(ApplicationBar.Buttons[0] as ApplicationBarIconButton).Text = text;
			{
				var behaviors =
					Interaction.GetBehaviors(this.image1)
					.OfType<MultiTouchBehavior>();
				var multiTouch = behaviors.FirstOrDefault();
				if (multiTouch != null)
				{
					multiTouch.IsScaleEnabled = zoomMode;
					multiTouch.IsTranslateEnabled = zoomMode;
					this._centerImage = new Point(multiTouch.CenterX, multiTouch.CenterY);
				}
			}
		}

		/// <summary>
		/// Thread-pool worker that applies the stored strength and selection; UI changes go through
		/// the dispatcher.
		/// </summary>
		private void PinchImage(object obj)
		{
			if (zoomMode || this._saving)
				return;

			if (this._Img != null)
			{
				// With two pinches counted, a trial user's next pinch is refused.
				if (App.IsTrial && pinchCount >= 2)
				{
					Deployment.Current.Dispatcher.BeginInvoke(
						() => MessageBox.Show("Only two pinches available in trial version", "Info", MessageBoxButton.OK));
					_applyingPinch = false;
					return;
				}
				try
				{
					_applyingPinch = true;

					// The count rises before Run, so a pinch that throws still counts.
					pinchCount++;
					Deployment.Current.Dispatcher.BeginInvoke(() =>
					{
						progressBar.Visibility = Visibility.Visible;
					});

					_pinch.Run(new ImagePinchParams(0, _pinchStrength, 1), this._selectionRectangle);

					// The bitmap is rebuilt on the UI thread from the worker's result.
					Deployment.Current.Dispatcher.BeginInvoke(() =>
					{
						this.SetNewImage();
					});
				}
				catch (Exception)
				{
					Deployment.Current.Dispatcher.BeginInvoke(() =>
					{
						MessageBox.Show("a error occured while applying pinch.", "Error", MessageBoxButton.OK);
					});
				}
				finally
				{
					// Runs on success and on failure, hiding progress and clearing the flag so the
					// next gesture can queue.
					Deployment.Current.Dispatcher.BeginInvoke(() =>
															  {
																  progressBar.Visibility = Visibility.Collapsed;
															  });
					_applyingPinch = false;
				}

			}
		}

		/// <summary>
		/// Copies _pinch.NewImage into a fresh bitmap of the same size; BlockCopy counts bytes, so
		/// 600x800 = 480000 pixels copy 1920000 bytes.
		/// </summary>
		private void SetNewImage()
		{
			WriteableBitmap newimage = new WriteableBitmap(_Img.PixelWidth, _Img.PixelHeight);
			Buffer.BlockCopy(_pinch.NewImage, 0, newimage.Pixels, 0, newimage.Pixels.Length * 4);
			_Img = newimage;

			image1.Source = _Img;
		}

		/// <summary>
		/// Full version saves on a worker; trial version offers the Buy page and hides progress if
		/// declined.
		/// </summary>
		private void ApplicationBarIconButton_Click_2(object sender, EventArgs e)
		{
			progressBar.Visibility = Visibility.Visible;
			if (!App.IsTrial)
				ThreadPool.QueueUserWorkItem(saveImageAndReturn);
			else
			{
				if (MessageBox.Show("Saving images is not available in trial version. Would you like to buy this app?", "", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
					App.Buy();
				else
					progressBar.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Encodes the current bitmap, stores it in the media library and navigates back; _saving
		/// makes PinchImage return early meanwhile.
		/// </summary>
		private void saveImageAndReturn(object t)
		{
			_saving = true;

			DateTime now = DateTime.Now;

			MediaLibrary lib = new MediaLibrary();
			Stream stream = new MemoryStream();

			var w = _Img;
			// The bitmap may only be read on the UI thread; this worker waits for the encoding.
			var encoded = new ManualResetEvent(false);
			Deployment.Current.Dispatcher.BeginInvoke(() =>
			                                          	{
			                                          		// JPEG at quality 85 with orientation 0.
			                                          		w.SaveJpeg(stream, w.PixelWidth, w.PixelHeight, 0, 85);
			                                          		encoded.Set();
			                                          	});
			encoded.WaitOne();
			// Rewinds the stream after encoding so SavePicture reads from the start.
			stream.Position = 0;
			lib.SavePicture("Pinched_" + GetID(), stream);

			// When saving took under 1.5 s, the worker sleeps another 500 ms before going back.
			if ((DateTime.Now - now).TotalSeconds < 1.5)
				Thread.Sleep(500);

			Deployment.Current.Dispatcher.BeginInvoke(() =>
			                                          	{
			                                          		NavigationService.GoBack();
			                                          	});
		}

		/// <summary>
		/// Counter kept in settings.dat: reads it (0 when the file is absent), increments it,
		/// rewrites it and returns it, so the first save is named Pinched_1.
		/// </summary>
		private int GetID()
		{
			using (var store = IsolatedStorageFile.GetUserStoreForApplication())
			{
				var id = 0;
				if (store.FileExists(SettingsFile))
				{
					using (var stream = store.OpenFile(SettingsFile, FileMode.Open))
					using (var reader = new StreamReader(stream))
					{
						id = int.Parse(reader.ReadLine());
					}
				}
				id++;

				var newstream = store.OpenFile(SettingsFile, FileMode.Create);
				var writer = new StreamWriter(newstream);
				writer.Write(id);
				writer.Close();
				newstream.Close();

				return id;
			}
		}

		private void WriteID()
		{

		}

		/// <summary>
		/// Stops and unhooks the timer, detaches the multi-touch behavior, passes the image objects
		/// to GCHelper.Collect and clears the references.
		/// </summary>
		protected override void OnNavigatedFrom(NavigationEventArgs e)
		{
			if (this._Dt != null)
			{
				this._Dt.Stop();
				this._Dt.Tick -= this._Dt_Tick;
				GCHelper.Collect(this._Dt);
				this._Dt = null;
			}
			
			image1.Source = null;
			var toRemove = new List<object> {this._Img, this._pinch, _imageStream };
			if (this._Img != null)
			{
				this.canvas.Children.Remove(this.image1);
				var behaviors =
						Interaction.GetBehaviors(this.image1)
						.OfType<MultiTouchBehavior>();
				var multiTouch = behaviors.FirstOrDefault();
				multiTouch.Detach();
				toRemove.Add(this.image1);
			}
			GCHelper.Collect(toRemove.ToArray());
			this._Img = null;
			this._pinch = null;
			this._imageStream = null;
			base.OnNavigatedFrom(e);
		}

		/// <summary>
		/// The first arrival starts the camera for mode=takePhoto or the chooser for
		/// mode=loadImage, and any other mode goes back. The next arrival clears the flag and goes
		/// back if no image is loaded and leaktest is false.
		/// </summary>
		protected override void OnNavigatedTo(NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);
			if (!this._loadingPicture)
			{
				this._loadingPicture = true;
				if(NavigationContext.QueryString.ContainsKey("mode") && NavigationContext.QueryString["mode"] == "takePhoto")
				{
					this._pictureTakeMode = true;
					var camTask = new CameraCaptureTask();
					camTask.Completed += this.task_Completed;
					camTask.Show();
					return;
				}
				if (NavigationContext.QueryString.ContainsKey("mode") && NavigationContext.QueryString["mode"] == "loadImage")
				{
					this._pictureTakeMode = false;
					
					var chooserTask = new PhotoChooserTask();
					chooserTask.Completed += this.task_Completed;
					chooserTask.Show();
					return;
				}

				NavigationService.GoBack();
			}
			else
			{
				this._loadingPicture = false;
				if (this._Img == null && !this.leaktest)
					NavigationService.GoBack();
					
			}
		}

		/// <summary>
		/// Leaves the page.
		/// </summary>
		private void ApplicationBarIconButton_Click_3(object sender, EventArgs e)
		{
			NavigationService.GoBack();
		}

		private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
		{

		}

		private void canvas_GotFocus(object sender, RoutedEventArgs e)
		{
		}

		private void canvas_LostFocus(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Undo runs only when no gesture or worker is active, and lowers the pinch count (never
		/// below 0), so a trial user gets a pinch back.
		/// </summary>
		private void ApplicationBarIconButton_Click_4(object sender, EventArgs e)
		{
			try
			{
				if (!_pinchInProgress && !_applyingPinch)
					if (this._Img != null)
					{
						this._pinch.Undo();
						pinchCount = pinchCount > 0 ? pinchCount - 1 : 0;
						SetNewImage();
					}
			}
			catch (Exception)
			{
				MessageBox.Show("A error occured while performing the undo.", "Error", MessageBoxButton.OK);
			}
		}

		private void ApplicationBarMenuItem_Click(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Restores the image through _pinch.Reset and zeroes the pinch count, under the same
		/// conditions as undo.
		/// </summary>
		private void ApplicationBarMenuItem_Click_1(object sender, EventArgs e)
		{
			try
			{
				if (!_pinchInProgress && !_applyingPinch)
					if (this._Img != null)
					{
						this._pinch.Reset();
						pinchCount = 0;
						SetNewImage();
					}
			}
			catch (Exception)
			{
				MessageBox.Show("a error occured while trying to reset the image.", "Error", MessageBoxButton.OK);
			}
		}
	}
}
