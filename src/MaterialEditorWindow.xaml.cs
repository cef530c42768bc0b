/*
 * Shows the material on a picked face, lets the user filter the given material list by name and
 * pick a replacement, and reports the choice through public properties once the window closes.
 * Typing in the search box narrows the list, the selection decides whether Apply is enabled, and
 * Apply or Cancel closes the window. Callers should check Applied before reading
 * SelectedMaterialId or SelectedMaterialName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace MaterialEyedropper
{
    public partial class MaterialEditorWindow : Window
    {
        private readonly MaterialPickResult _pickResult;
        private List<MaterialItem> _allMaterials;

        public ElementId SelectedMaterialId { get; private set; }
        public string SelectedMaterialName { get; private set; }
        public bool Applied { get; private set; }

        public MaterialEditorWindow(MaterialPickResult pickResult, List<MaterialItem> materials)
        {
            InitializeComponent();

            _pickResult = pickResult;
            // Stays invalid unless Apply is clicked, so a cancelled or closed window reports no
            // choice.
            SelectedMaterialId = ElementId.InvalidElementId;

            // Show current material info
            CurrentMaterialText.Text = pickResult.MaterialName;
            // MaterialColor is left null when the material's color was invalid, so the swatch
            // keeps its default background then.
            if (pickResult.MaterialColor != null && pickResult.MaterialColor.IsValid)
            {
                CurrentColorSwatch.Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(
                        pickResult.MaterialColor.Red,
                        pickResult.MaterialColor.Green,
                        pickResult.MaterialColor.Blue));
            }
            if (pickResult.IsPainted)
            {
                CurrentPaintedBadge.Visibility = Visibility.Visible;
            }

            // Watermark behaviour for search box
            SearchBox.GotFocus += (s, e) =>
            {
                // A gray foreground is the only sign that the placeholder is showing; the text is
                // cleared while still gray so the text-changed handler ignores that change.
                if (SearchBox.Foreground == Brushes.Gray)
                {
                    SearchBox.Text = "";
                    SearchBox.Foreground = Brushes.Black;
                }
            };
            SearchBox.LostFocus += (s, e) =>
            {
                if (string.IsNullOrEmpty(SearchBox.Text))
                {
                    // Foreground turns gray before the placeholder is written, so the resulting
                    // text change is skipped instead of filtering by the placeholder.
                    SearchBox.Foreground = Brushes.Gray;
                    SearchBox.Text = "Search materials...";
                }
            };
            SearchBox.Foreground = Brushes.Gray;
            SearchBox.Text = "Search materials...";

            // Populate material list
            _allMaterials = materials;
            FilterMaterials("");
        }

        private void FilterMaterials(string search)
        {
            if (_allMaterials == null) return;

            // Matching is a case-insensitive substring test, so "con" keeps "Concrete"; a blank or
            // whitespace search shows the full list.
            var filtered = string.IsNullOrWhiteSpace(search)
                ? _allMaterials
                : _allMaterials.Where(m => m.Name.ToLowerInvariant()
                    .Contains(search.ToLowerInvariant())).ToList();

            MaterialList.ItemsSource = filtered;
        }

        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Skip watermark text
            if (SearchBox.Foreground == Brushes.Gray) return;
            FilterMaterials(SearchBox.Text);
        }

        private void MaterialList_SelectionChanged(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selected = MaterialList.SelectedItem as MaterialItem;
            // Apply is enabled only for a selection whose id differs from the picked material's
            // id.
            ApplyButton.IsEnabled = selected != null
                && selected.Id != _pickResult.MaterialId;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            var selected = MaterialList.SelectedItem as MaterialItem;
            if (selected == null) return;

            SelectedMaterialId = selected.Id;
            SelectedMaterialName = selected.Name;
            // Applied is set only here, so Cancel and closing the window leave it false.
            Applied = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    public class MaterialItem
    {
        public string Name { get; set; }
        public ElementId Id { get; set; }
        public SolidColorBrush ColorBrush { get; set; }
    }
}
