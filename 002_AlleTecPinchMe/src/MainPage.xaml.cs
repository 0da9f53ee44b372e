/*
 * Runs the start page. Picking a list item opens the image page in photo-taking or image-loading
 * mode. The link opens an e-mail draft, and a button shown only in the trial version starts the
 * purchase. Also declares a small read-only record pairing a text label with a memory usage
 * figure.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Devices;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;

namespace AlleTec.PinchMe
{
    public partial class MainPage : PhoneApplicationPage
    {
        // Constructor
        public MainPage()
        {
            InitializeComponent();

            // init ui
            this.listBox1.SelectedIndex = -1;
            this.button1.Visibility = App.IsTrial ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting SelectedIndex back to -1 below fires this handler again, and this check
            // ignores that second call.
            if (this.listBox1.SelectedIndex != -1)
            {
                // Index 0 takes a new photo, and any other index loads an existing image.
                if (this.listBox1.SelectedIndex == 0)
                    NavigationService.Navigate(new Uri("/ImagePage.xaml?mode=takePhoto", UriKind.Relative));
                else
                    NavigationService.Navigate(new Uri("/ImagePage.xaml?mode=loadImage", UriKind.Relative));

                // Clearing the selection lets the same item be picked again after returning to
                // this page.
                this.listBox1.SelectedIndex = -1;
            }
        }

        private void PhoneApplicationPage_BackKeyPress(object sender, CancelEventArgs e)
        {
        }

        private void hyperlinkButton1_Click(object sender, RoutedEventArgs e)
        {
            EmailComposeTask ect = new EmailComposeTask();
            // The recipient is the link's displayed text, so To is null when Content is not a
            // string.
            ect.To = hyperlinkButton1.Content as string;
            ect.Subject = "PinchMe comment";
            ect.Show();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            App.Buy();
        }

        private void pinchPanoramaItem_GotFocus(object sender, RoutedEventArgs e)
        {

        }
    }

    public class MemoryCheckpoint
    {
        /// <summary>
        /// Both properties are set only here, so a checkpoint never changes after it is created.
        /// </summary>
        internal MemoryCheckpoint(string text, long memoryUsage)
        {
            Text = text;
            MemoryUsage = memoryUsage;
        }

        public string Text { get; private set; }
        public long MemoryUsage { get; private set; }
    }
}
