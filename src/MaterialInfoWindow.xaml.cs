/*
 * Shows the details of the latest pick and turns each button press into a request on the shared
 * App.Handler, which Revit then runs after App.ExternalEvent.Raise. Each handler fills
 * RequestedAction, CurrentResult and any extra fields or callback before calling Raise. Results
 * coming back through callbacks pass through Dispatcher.Invoke before they touch controls or open
 * dialogs. The action buttons do nothing until UpdateMaterial has stored a result. Closing the
 * window turns paint mode off on the handler and clears App.InfoWindow.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace MaterialEyedropper
{
    /// <summary>
    /// Main floating panel showing picked material info and action buttons.
    /// Non-modal — stays open while user interacts with Revit.
    /// </summary>
    public partial class MaterialInfoWindow : Window
    {
        /// <summary>
        /// Last result passed to UpdateMaterial. It is null until the first call, and every action
        /// handler returns early while it is null.
        /// </summary>
        private MaterialPickResult _currentResult;
        /// <summary>
        /// Window-side paint toggle. Paint_Click flips it and EndPaintMode clears it.
        /// </summary>
        private bool _paintMode;

        public MaterialInfoWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Update the displayed material info with new pick result.
        /// </summary>
        public void UpdateMaterial(MaterialPickResult result)
        {
            _currentResult = result;

            MaterialNameText.Text = result.MaterialName;

            // A pick with no material carries ElementId.InvalidElementId. That case hides the host
            // line and disables the material-dependent buttons below.
            bool hasMat = result.MaterialId != ElementId.InvalidElementId;

            // Painted badge
            PaintedBadge.Visibility = result.IsPainted
                ? Visibility.Visible : Visibility.Collapsed;

            // Host
            if (hasMat)
            {
                HostPanel.Visibility = Visibility.Visible;
                HostText.Text = result.HostCategory + ": " + result.HostTypeName;
            }
            else
            {
                HostPanel.Visibility = Visibility.Collapsed;
            }

            // Color
            if (result.MaterialColor != null && result.MaterialColor.IsValid)
            {
                ColorPanel.Visibility = Visibility.Visible;
                var c = System.Windows.Media.Color.FromRgb(
                    result.MaterialColor.Red,
                    result.MaterialColor.Green,
                    result.MaterialColor.Blue);
                ColorSwatch.Background = new SolidColorBrush(c);
                // X2 writes two uppercase hex digits per channel. For example, Red 200, Green 16,
                // Blue 5 gives "#C81005  (R:200 G:16 B:5)".
                ColorText.Text = $"#{result.MaterialColor.Red:X2}{result.MaterialColor.Green:X2}{result.MaterialColor.Blue:X2}  (R:{result.MaterialColor.Red} G:{result.MaterialColor.Green} B:{result.MaterialColor.Blue})";
            }
            else
            {
                ColorPanel.Visibility = Visibility.Collapsed;
            }

            // Transparency
            if (result.Transparency.HasValue && result.Transparency.Value > 0)
            {
                // A missing value and zero both hide this row. A value of 35 shows "35%".
                TransparencyPanel.Visibility = Visibility.Visible;
                TransparencyText.Text = result.Transparency.Value + "%";
            }
            else
            {
                TransparencyPanel.Visibility = Visibility.Collapsed;
            }

            // Enable/disable action buttons based on material availability
            EditButton.IsEnabled = hasMat;
            ReplaceButton.IsEnabled = hasMat;
            PaintButton.IsEnabled = hasMat;
            InfoButton.IsEnabled = hasMat;
            SelectAllButton.IsEnabled = hasMat;

            // Remove Paint — only shown and enabled when painted
            if (result.IsPainted)
            {
                RemovePaintButton.Visibility = Visibility.Visible;
                RemovePaintButton.IsEnabled = true;
            }
            else
            {
                RemovePaintButton.Visibility = Visibility.Collapsed;
                RemovePaintButton.IsEnabled = false;
            }

            // Status text left over from an earlier action is cleared once a new pick is shown.
            ClearStatus();
        }

        /// <summary>
        /// Show status text (replaces default ready state).
        /// </summary>
        public void SetStatus(string message)
        {
            StatusText.Text = message;
        }

        /// <summary>
        /// Reset paint button state (called when paint mode exits).
        /// </summary>
        public void EndPaintMode()
        {
            // Resets only this window's toggle and button look, so the next Paint click starts
            // paint mode again.
            _paintMode = false;
            PaintButton.Content = "Paint";
            PaintButton.FontWeight = FontWeights.Normal;
            ClearStatus();
        }

        private void ClearStatus()
        {
            StatusText.Text = "";
        }

        // ─── Button Handlers ────────────────────────────────────────────

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (_currentResult == null) return;

            // Raise only signals Revit, which runs the handler later. The status below therefore
            // appears as soon as the request is queued.
            App.Handler.RequestedAction = EyedropperAction.OpenMaterialEditor;
            App.Handler.CurrentResult = _currentResult;
            App.ExternalEvent.Raise();

            SetStatus("Material Browser opened — search for: "
                + _currentResult.MaterialName);
        }

        private void Replace_Click(object sender, RoutedEventArgs e)
        {
            if (_currentResult == null) return;

            // The button stays disabled until the materials callback runs, so a second load can't
            // be started while one is pending.
            ReplaceButton.IsEnabled = false;
            SetStatus("Loading materials...");

            App.Handler.RequestedAction = EyedropperAction.LoadMaterials;
            // The handler receives this callback with the loaded list. Dispatcher.Invoke moves the
            // work onto this window's thread, because WPF controls may only be touched there.
            App.Handler.OnMaterialsLoaded = materials =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    ReplaceButton.IsEnabled = true;
                    ClearStatus();

                    // _currentResult is read when the callback runs, not when Replace was clicked.
                    var editor = new MaterialEditorWindow(
                        _currentResult, materials);
                    editor.Owner = this;
                    // ShowDialog blocks until the editor closes. A second request, ApplyMaterial
                    // with the chosen id and name, is raised only if the editor reports Applied.
                    editor.ShowDialog();

                    if (editor.Applied)
                    {
                        App.Handler.RequestedAction = EyedropperAction.ApplyMaterial;
                        App.Handler.CurrentResult = _currentResult;
                        App.Handler.NewMaterialId = editor.SelectedMaterialId;
                        App.Handler.NewMaterialName = editor.SelectedMaterialName;
                        App.ExternalEvent.Raise();
                    }
                });
            };
            App.ExternalEvent.Raise();
        }

        private void Paint_Click(object sender, RoutedEventArgs e)
        {
            if (_currentResult == null) return;

            // One button serves both states: an odd-numbered click turns paint mode on, and an
            // even-numbered click turns it off.
            _paintMode = !_paintMode;

            if (_paintMode)
            {
                PaintButton.Content = "Stop Paint";
                PaintButton.FontWeight = FontWeights.Bold;
                // Activate paint mode before raising the paint request
                App.Handler.PaintModeActive = true;
                // PaintModeActive is set first, as the existing comment requires. The handler
                // therefore sees the flag on when it processes PaintFace.
                App.Handler.RequestedAction = EyedropperAction.PaintFace;
                App.Handler.CurrentResult = _currentResult;
                App.ExternalEvent.Raise();

                SetStatus("Paint mode: click faces to apply "
                    + _currentResult.MaterialName);
            }
            else
            {
                // Turning paint mode off only clears the handler flag; no event is raised.
                App.Handler.PaintModeActive = false;
                PaintButton.Content = "Paint";
                PaintButton.FontWeight = FontWeights.Normal;
                ClearStatus();
            }
        }

        private void Info_Click(object sender, RoutedEventArgs e)
        {
            if (_currentResult == null) return;

            App.Handler.RequestedAction = EyedropperAction.GetQuantities;
            App.Handler.CurrentResult = _currentResult;
            // The name is taken now, so a pick made while quantities are calculated does not
            // relabel them.
            string materialName = _currentResult.MaterialName;
            // The callback opens a modal quantities window owned by this one, on the window's
            // thread.
            App.Handler.OnQuantitiesCompleted = quantities =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    // Show quantities in a separate window
                    var qtyWin = new MaterialQuantitiesWindow(
                        materialName, quantities);
                    qtyWin.Owner = this;
                    qtyWin.ShowDialog();
                });
            };
            App.ExternalEvent.Raise();

            // The status is set after Raise, so it stays until another status replaces it.
            SetStatus("Calculating quantities...");
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (_currentResult == null) return;

            // Uses the stored pick; the handler works out which elements match.
            App.Handler.RequestedAction = EyedropperAction.SelectAllWithMaterial;
            App.Handler.CurrentResult = _currentResult;
            App.ExternalEvent.Raise();

            SetStatus("Searching for elements...");
        }

        private void RemovePaint_Click(object sender, RoutedEventArgs e)
        {
            // IsPainted is rechecked here instead of relying on the button being hidden.
            if (_currentResult == null || !_currentResult.IsPainted) return;

            App.Handler.RequestedAction = EyedropperAction.RemovePaint;
            App.Handler.CurrentResult = _currentResult;
            App.ExternalEvent.Raise();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            // About needs no pick, so it has no null guard and stays available before the first
            // pick.
            var about = new AboutWindow();
            about.Owner = this;
            about.ShowDialog();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Close raises Closed, which runs Window_Closed below.
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Clearing PaintModeActive ends any paint session when the panel goes away. Clearing
            // App.InfoWindow means it no longer points at a closed window.
            App.Handler.PaintModeActive = false;
            App.InfoWindow = null;
        }
    }
}
