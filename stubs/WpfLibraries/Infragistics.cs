// Stands in for the Infragistics WPF DataPresenter (XamDataGrid), a commercial control that is not
// served here. Compile-only: the members the XAML of the certificate page sets, and its XAML
// namespace http://infragistics.com/DataPresenter. It shows its rows in a plain WPF DataGrid.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://infragistics.com/DataPresenter", "Infragistics.Windows.DataPresenter")]

namespace Infragistics.Windows.DataPresenter
{
    public class XamDataGrid : ContentControl
    {
        /// <summary>
        /// Only a DataSource change rebuilds the grid, so settings or layouts set later go unseen
        /// here; Infragistics applies them whenever they change.
        /// </summary>
        public static readonly DependencyProperty DataSourceProperty =
            DependencyProperty.Register("DataSource", typeof(IEnumerable), typeof(XamDataGrid),
                new PropertyMetadata(null, (d, e) => ((XamDataGrid)d).Show()));

        public IEnumerable DataSource
        {
            get => (IEnumerable)GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        public FieldLayoutSettings FieldLayoutSettings { get; set; }

        public FieldSettings FieldSettings { get; set; }

        public ObservableCollection<FieldLayout> FieldLayouts { get; } = new ObservableCollection<FieldLayout>();

        private void Show()
        {
            var grid = new DataGrid
            {
                ItemsSource = DataSource,
                IsReadOnly = FieldSettings == null || !FieldSettings.AllowEdit,
                AutoGenerateColumns = FieldLayoutSettings == null || FieldLayoutSettings.AutoGenerateFields
            };
            foreach (var layout in FieldLayouts)
                foreach (var field in layout.Fields)
                    grid.Columns.Add(new DataGridTextColumn { Header = field.Label ?? field.Name, Binding = new Binding(field.Name) });
            Content = grid;
        }
    }

    public class FieldLayoutSettings
    {
        public bool AutoGenerateFields { get; set; } = true;
    }

    public class FieldSettings
    {
        public bool AllowEdit { get; set; } = true;
    }

    public class FieldLayout
    {
        public ObservableCollection<Field> Fields { get; } = new ObservableCollection<Field>();
    }

    public class Field
    {
        public string Name { get; set; }

        public string Label { get; set; }
    }
}
