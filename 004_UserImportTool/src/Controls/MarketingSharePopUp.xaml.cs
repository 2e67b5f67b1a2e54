/*
 * Shows a share pop-up whose rows send facebook, twitter and email actions to WebBug and can open
 * a rating link. The constructor subscribes to bdrShareContainer.Opened, so each time btnShare
 * toggles the pop-up open, its rows are sized against WebBug.ShareItems and RateLink.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UserImportTool.Controls
{
    /// <summary>
    /// Interaction logic for MarketingSharePopUp.xaml
    /// </summary>
    public partial class MarketingSharePopUp : UserControl
    {

        public MarketingSharePopUp()
        {
            InitializeComponent();
            bdrShareContainer.Opened += this.bdrShareContainer_Opened;
        }

        private void bdrShareContainer_Opened(object sender, EventArgs e)
        {
            var items = WebBug.ShareItems;
            
            // Each target's row gets a height of 60 only when its key is in WebBug.ShareItems, and
            // the rate row only when RateLink is non-empty. A row for a missing entry keeps the
            // height set in the markup, and nothing here shrinks a row again once it has been set.
            if (items.ContainsKey("facebook"))
            {
                facebookRow.Height = new GridLength(60);
            }
            if (items.ContainsKey("twitter"))
            {
                twitterRow.Height = new GridLength(60);
            }
            if (items.ContainsKey("email"))
            {
                mailRow.Height = new GridLength(60);
            }
            if (!String.IsNullOrEmpty(this.RateLink))
            {
                rateRow.Height = new GridLength(60);
            }
        }
        

        public string RateLink { get; set; }

        private void text_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled stops it bubbling to ancestor elements.
            e.Handled = true;
        }

        private void textUpdateFacebook_MouseUp(object sender, MouseButtonEventArgs e)
        {
            WebBug.PerformShareAction("facebook");
        }


        private void textTweet_MouseUp(object sender, MouseButtonEventArgs e)
        {
            WebBug.PerformShareAction("twitter");
        }


        private void textEmail_MouseUp(object sender, MouseButtonEventArgs e)
        {
            WebBug.PerformShareAction("email");
        }

        private void textReview_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.RateAndReviewClick();
        }

        private void RateAndReviewClick()
        {
            // If RateLink is null or cannot be launched, Process.Start throws; the exception is
            // logged at debug level and ignored.
            try
            {
                Process.Start(this.RateLink);
                
            }
            catch (Exception ex)
            {
                // ignore exception
                Logger.Log.Debug("Exception in launching the web page. Ignoring the exception. " + ex.Message);
            }
        }

        private void btnShare_Click(object sender, RoutedEventArgs e)
        {
            bdrShareContainer.IsOpen = !bdrShareContainer.IsOpen;
        }
    }
}
