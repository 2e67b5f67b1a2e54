/*
 * Shows a task description beside a loading image. The description's width depends on Status and
 * is recalculated on every arrange pass.
 */
using System.Windows;
using System.Windows.Controls;

namespace UserImportTool.Controls
{
    /// <summary>
    /// Interaction logic for TaskProgressControl.xaml
    /// </summary>
    public partial class TaskProgressControl : UserControl
    {
        public static readonly DependencyProperty TaskDescriptionProperty = DependencyProperty.Register("TaskDescription", typeof (string), typeof (TaskProgressControl));
        public string TaskDescription
        {
            get
            {
                return (string)GetValue(TaskDescriptionProperty);
            }
            set
            {
                SetValue(TaskDescriptionProperty, value);
                // The text block is only updated when the value is assigned through this property;
                // a SetValue call or a binding on TaskDescriptionProperty leaves the text
                // unchanged.
                tbTaskDestription.Text = TaskDescription;
            }
        }
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register("Status", typeof(TaskProcessStatus), typeof(TaskProgressControl));
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            Size ret = base.ArrangeOverride(arrangeBounds);
            try
            {
                if(arrangeBounds.Width > 0) {
                    // With status None the description takes the full width. Otherwise it gives up
                    // room for the image, its own left margin and a system scrollbar. For example,
                    // at width 400 with a 16-wide image, a left margin of 8 and a scroll width of
                    // 17, it is 359 wide.
                    tbTaskDestription.Width = Status == TaskProcessStatus.None ? arrangeBounds.Width : arrangeBounds.Width - LoadingImage.Width - tbTaskDestription.Margin.Left - SystemParameters.ScrollWidth;
                }
                scrollViewer.ScrollToTop();
                InvalidateVisual();
                tbTaskDestription.InvalidateVisual();
            }
            catch
            {
            }
            // Any exception while adjusting the layout is swallowed, and the base size is still
            // returned.
            return ret;
        }
        public TaskProcessStatus Status
        {
            get { return (TaskProcessStatus)GetValue(StatusProperty); }
            set
            {
                SetValue(StatusProperty, value);
            }
        }

        public TaskProgressControl()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Values are 0, 1, 2 and 4; only None changes the layout in ArrangeOverride.
    /// </summary>
    public enum TaskProcessStatus
    {
        None = 0,
        Running = 1,
        Warning = 2,
        Ok = 4
    }

}
