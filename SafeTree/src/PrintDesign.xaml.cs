/*
 * Bindable print-layout control. It holds the graph image, the canvas size and the header and
 * notes fields of a printed page, and raises PropertyChanged on each change so XAML bindings
 * refresh. Each setter ignores a value equal to the current one, stores the new value and then
 * notifies. Setting CanvasWidth recomputes HeaderWidth and NotesWidth, setting CanvasHeight
 * recomputes HeaderFontSize, and setting Notes recomputes NotesVisibility. The constructor runs a
 * layout pass at the default canvas size, so ImageSize can be read before the control is ever
 * shown.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SafeTree
{
    /// <summary>
    /// Interaction logic for PrintDesign.xaml
    /// </summary>
    public partial class PrintDesign : UserControl, INotifyPropertyChanged
    {
        private ImageSource _graphImage;
        public ImageSource GraphImage
        {
            get { return _graphImage; }
            set
            {
                if (_graphImage == value)
                {
                    return;
                }
                _graphImage = value;
                RaisePropChanged("GraphImage");
            }
        }

        private int _canvasWidth = 800;
        public int CanvasWidth
        {
            get { return _canvasWidth; }
            set
            {
                if (_canvasWidth == value)
                {
                    return;
                }
                _canvasWidth = value;
                RaisePropChanged("CanvasWidth");
                // Header width scales with canvas width from a base of 300 at 800, and the notes
                // width is about two thirds of the header width; both casts truncate. Example: a
                // width of 1200 gives a header of 450 and notes of (int)299.7 = 299, and the
                // default 800 gives 300 and 199.
                HeaderWidth = (int)(CanvasWidth * 300.0 / 800.0);
                NotesWidth = (int)(HeaderWidth * 0.666);
            }
        }

        private int _canvasHeight = 450;
        public int CanvasHeight
        {
            get { return _canvasHeight; }
            set
            {
                if (_canvasHeight == value)
                {
                    return;
                }
                _canvasHeight = value;
                RaisePropChanged("CanvasHeight");
                // Font size scales from a base of 10 at height 450, truncated. A height of 900
                // gives 20, and a height of 600 gives (int)13.33 = 13.
                HeaderFontSize = (int)(10 * CanvasHeight / 450.0);
            }
        }

        /// <summary>
        /// Has a private setter, so it changes only through CanvasWidth.
        /// </summary>
        private int _headerWidth = 300;
        public int HeaderWidth
        {
            get { return _headerWidth; }
            private set
            {
                if (_headerWidth == value)
                {
                    return;
                }
                _headerWidth = value;
                RaisePropChanged("HeaderWidth");
            }
        }

        /// <summary>
        /// Unlike HeaderWidth this has a public setter, but any later change of CanvasHeight
        /// overwrites a value set here.
        /// </summary>
        private int _headerFontSize = 10;
        public int HeaderFontSize
        {
            get { return _headerFontSize; }
            set
            {
                if (_headerFontSize == value)
                {
                    return;
                }
                _headerFontSize = value;
                RaisePropChanged("HeaderFontSize");
            }
        }

        #region header fields
        private string _project;
        public string Project
        {
            get { return _project; }
            set
            {
                if (_project == value)
                {
                    return;
                }
                _project = value;
                RaisePropChanged("Project");
            }
        }

        private string _reference;
        public string Reference
        {
            get { return _reference; }
            set
            {
                if (_reference == value)
                {
                    return;
                }
                _reference = value;
                RaisePropChanged("Reference");
            }
        }

        private string _page;
        public string Page
        {
            get { return _page; }
            set
            {
                if (_page == value)
                {
                    return;
                }
                _page = value;
                RaisePropChanged("Page");
            }
        }

        /// <summary>
        /// Starts with placeholder text, while the other header strings start null.
        /// </summary>
        private string _description = "Description";
        public string Description
        {
            get { return _description; }
            set
            {
                if (_description == value)
                {
                    return;
                }
                _description = value;
                RaisePropChanged("Description");
            }
        }

        private string _notes;
        public string Notes
        {
            get { return _notes; }
            set
            {
                if (_notes == value)
                {
                    return;
                }
                _notes = value;
                RaisePropChanged("Notes");
                // Only null or empty notes hide the notes area; a string of spaces keeps it
                // visible.
                NotesVisibility = string.IsNullOrEmpty(Notes) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// The default equals (int)(300 * 0.666), the value the CanvasWidth setter derives from the
        /// default header width.
        /// </summary>
        private int _notesWidth = 199;
        public int NotesWidth
        {
            get { return _notesWidth; }
            private set
            {
                if (_notesWidth == value)
                {
                    return;
                }
                _notesWidth = value;
                RaisePropChanged("NotesWidth");
            }
        }

        /// <summary>
        /// Starts collapsed to match Notes, which starts null.
        /// </summary>
        private Visibility _notesVisibility = Visibility.Collapsed;
        public Visibility NotesVisibility
        {
            get { return _notesVisibility; }
            private set
            {
                if (_notesVisibility == value)
                {
                    return; 
                }
                _notesVisibility = value;
                RaisePropChanged("NotesVisibility");
            }
        }
        #endregion

        /// <summary>
        /// Width of the main grid and height of its second row, taken from the last layout pass;
        /// before any layout both are zero.
        /// </summary>
        public Size ImageSize
        {
            get { return new Size(gMain.ActualWidth, gMain.RowDefinitions[1].ActualHeight); }
        }

        public PrintDesign()
        {
            InitializeComponent();
            // Measure with unbounded space, then arrange at the default 800 x 450 canvas, so the
            // ActualWidth and ActualHeight values read by ImageSize are filled in without placing
            // the control in a window.
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            Arrange(new Rect(0, 0, CanvasWidth, CanvasHeight));
        }

        #region INotifyPropertyChanged member
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The name passed must match a property name exactly for bindings on that property to
        /// refresh; with no subscriber nothing is raised.
        /// </summary>
        public void RaisePropChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }
        #endregion
    }
}
