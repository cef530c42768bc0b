/*
 * Shows one material's quantity rows in a list that can be sorted by column and filtered by phase,
 * with running totals and a CSV export. The constructor fills the phase combo box and then calls
 * ApplyFilter. ApplyFilter sets _filteredQuantities and the list's ItemsSource, then refreshes the
 * totals. Sorting is applied to the default collection view of whatever ItemsSource is current.
 * Export and totals both read _filteredQuantities, so they cover only the rows shown under the
 * selected phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace MaterialEyedropper
{
    /// <summary>
    /// Window that displays material quantity breakdown per element with sortable columns
    /// Supports Phase filtering to show quantities by construction phase
    /// </summary>
    public partial class MaterialQuantitiesWindow : Window
    {
        private readonly string _materialName;
        private readonly List<QuantityItem> _allQuantities;
        private List<QuantityItem> _filteredQuantities;
        /// <summary>
        /// Together with _lastDirection, this remembers the previous header click so that clicking
        /// the same column again reverses the order.
        /// </summary>
        private GridViewColumnHeader _lastHeaderClicked = null;
        private ListSortDirection _lastDirection = ListSortDirection.Ascending;

        public MaterialQuantitiesWindow(string materialName, List<QuantityItem> quantities)
        {
            InitializeComponent();

            _materialName = materialName;
            _allQuantities = quantities;
            MaterialNameText.Text = materialName;

            // Populate Phase filter with unique phase names
            var phases = quantities
                .Select(q => q.PhaseName)
                .Distinct()
                .OrderBy(p => p)
                .ToList();
            
            // "All Phases" is always item 0, so selecting index 0 below starts with every row
            // shown.
            PhaseFilter.Items.Add("All Phases");
            foreach (var phase in phases)
            {
                // Null or empty phase names get no filter entry, so those rows are visible only
                // under "All Phases".
                if (!string.IsNullOrEmpty(phase))
                    PhaseFilter.Items.Add(phase);
            }
            PhaseFilter.SelectedIndex = 0;

            // Apply initial filter
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            var selectedPhase = PhaseFilter.SelectedItem as string;
            
            // A null selection is treated the same as "All Phases", and the full list is shown.
            if (selectedPhase == "All Phases" || string.IsNullOrEmpty(selectedPhase))
            {
                _filteredQuantities = _allQuantities;
            }
            else
            {
                // Matching is by exact, case-sensitive string equality on PhaseName.
                _filteredQuantities = _allQuantities.Where(q => q.PhaseName == selectedPhase).ToList();
            }

            QuantitiesListView.ItemsSource = _filteredQuantities;
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            int totalCount = _filteredQuantities.Sum(q => q.Count);
            double totalAreaSF = _filteredQuantities.Sum(q => q.AreaRawSF);
            // 0.092903 is square metres per square foot, so 100 SF gives 9.29 SM.
            double totalAreaSM = totalAreaSF * 0.092903;

            TotalAreaText.Text = $"Total Area: {totalAreaSF:N2} SF  ({totalAreaSM:N2} SM)";
            ElementCountText.Text = $"Elements: {totalCount}";
        }

        private void PhaseFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against the event arriving before the constructor has assigned the data, for
            // example while InitializeComponent is running.
            if (_allQuantities == null) return;
            ApplyFilter();
        }

        private void ColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            var headerClicked = e.OriginalSource as GridViewColumnHeader;
            // The Padding role is the filler header to the right of the last column, and it has no
            // column to sort.
            if (headerClicked == null || headerClicked.Role == GridViewColumnHeaderRole.Padding)
                return;

            // Determine sort direction
            ListSortDirection direction;
            // A different column always starts ascending. The same column toggles, for example
            // Ascending, Descending, Ascending.
            if (headerClicked != _lastHeaderClicked)
            {
                direction = ListSortDirection.Ascending;
            }
            else
            {
                direction = _lastDirection == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;
            }

            // Get sort property name from header
            string sortBy;
            // Header captions map to QuantityItem property names. An unrecognised caption returns
            // early, leaving the current sort and the remembered state unchanged.
            var header = headerClicked.Column.Header as string;
            switch (header)
            {
                case "Category":
                    sortBy = "Category";
                    break;
                case "Source":
                    sortBy = "Source";
                    break;
                case "Count":
                    sortBy = "Count";
                    break;
                case "Area (SF)":
                    sortBy = "AreaRawSF";
                    break;
                // AreaSF and AreaSM are N2 strings, and sorting them as text would put "1,000.00"
                // before "200.00". SM is proportional to SF, so sorting by the raw SF value gives
                // the same order.
                case "Area (SM)":
                    sortBy = "AreaRawSF"; // Sort by numeric value
                    break;
                case "Phase":
                    sortBy = "PhaseName";
                    break;
                default:
                    return;
            }

            // Apply sorting
            var dataView = System.Windows.Data.CollectionViewSource.GetDefaultView(QuantitiesListView.ItemsSource);
            // Clearing first keeps a single sort key; otherwise each click would add a secondary
            // key.
            dataView.SortDescriptions.Clear();
            dataView.SortDescriptions.Add(new SortDescription(sortBy, direction));
            dataView.Refresh();

            // State is saved only after the sort succeeds, so ignored clicks do not affect the
            // next toggle.
            _lastHeaderClicked = headerClicked;
            _lastDirection = direction;
        }

        private void CopyName_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_materialName);
            StatusText.Text = "Copied to clipboard";
        }

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // Spaces in the material name become underscores in the suggested file name.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = _materialName.Replace(" ", "_") + "_Quantities.csv",
                Filter = "CSV Files (*.csv)|*.csv",
                Title = "Export Material Quantities"
            };

            // ShowDialog returns a nullable bool, and only an explicit true (the user confirmed a
            // file) proceeds.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var csvContent = new StringBuilder();
                    csvContent.AppendLine("Material,Category,Source,Element Count,Area (SF),Area (SM),Phase");
                    // Text fields are quoted, with any quote inside them doubled.
                    string Quote(string field) => "\"" + field?.Replace("\"", "\"\"") + "\"";

                    foreach (var item in _filteredQuantities)
                    {
                        double areaSM = item.AreaRawSF * 0.092903;
                        // F2 in the invariant culture has no thousands separator and a point for
                        // decimals, so a value like 1234.5 stays in one column as 1234.50.
                        csvContent.AppendLine(FormattableString.Invariant($"{Quote(_materialName)},{Quote(item.Category)},{Quote(item.Source)},{item.Count},{item.AreaRawSF:F2},{areaSM:F2},{Quote(item.PhaseName)}"));
                    }

                    // Add totals row
                    double totalSF = _filteredQuantities.Sum(q => q.AreaRawSF);
                    // The totals row sums the same filtered rows that were written above, so it
                    // matches the on-screen summary.
                    csvContent.AppendLine(FormattableString.Invariant($"{Quote(_materialName)},\"TOTAL\",\"\",{_filteredQuantities.Sum(q => q.Count)},{totalSF:F2},{totalSF * 0.092903:F2},\"\""));

                    System.IO.File.WriteAllText(dialog.FileName, csvContent.ToString());
                    StatusText.Text = $"Exported to {dialog.FileName}";
                }
                catch (Exception ex)
                {
                    // Write errors such as a locked file are reported in the status bar instead of
                    // ending the window.
                    StatusText.Text = $"Export failed: {ex.Message}";
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// Data item for quantity list
    /// </summary>
    public class QuantityItem
    {
        public string Category { get; set; }
        public string Source { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// This raw square-foot value is the basis for sums, sorting, export and both display
        /// strings.
        /// </summary>
        public double AreaRawSF { get; set; }
        public string PhaseName { get; set; }
        
        // Computed properties for display
        public string AreaSF => AreaRawSF.ToString("N2");
        /// <summary>
        /// Formatted with N2 under the current culture, for display only. CSV export recomputes the
        /// value instead of using this string.
        /// </summary>
        public string AreaSM => (AreaRawSF * 0.092903).ToString("N2");
    }
}
