namespace System.Windows.Controls
{
    /// <summary>
    /// A column of buttons that show the column header. Each button's Tag is its DataGridRow when
    /// the click handler runs.
    /// </summary>
    public class DataGridButtonColumn : DataGridColumn
    {
        private readonly RoutedEventHandler _click;

        public DataGridButtonColumn(RoutedEventHandler click)
        {
            _click = click;
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            var button = new Button { Content = Header };
            button.Click += (sender, args) =>
            {
                // Rows are recycled, so the row is looked up at click time.
                button.Tag = DataGridRow.GetRowContainingElement(button);
                _click(sender, args);
            };
            return button;
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            return GenerateElement(cell, dataItem);
        }
    }
}
