/*
 * Loads a Ren'Py save archive, pulls its "log" entry into memory, decodes it into variables shown
 * in a filterable grid, records edited rows, and writes them back into the same archive. A load
 * must come before a write, because the load handler sets the archive, the raw log bytes and the
 * variable list that the write path reuses, and it clears pending edits. Filtering runs through a
 * collection view whose predicate is rechecked when a checkbox or the filter text changes. Writing
 * checks grid validation, serializes edits against the loaded log off the UI thread, then empties
 * the grid and disables writing until the next load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Ionic.Zip;
using Microsoft.Win32;
using RenPySaveEditor.Codec;
using RenPySaveEditor.Filters;
using RenPySaveEditor.RenPy;

namespace RenPySaveEditor
{
    public partial class MainWindow
    {
        private ICollectionView _variablesView;
        private ObservableCollection<Variable> _variables;
        /// <summary>
        /// Pending edits keyed by each variable's ValuePosition in the raw log, so a row edited
        /// twice keeps one entry and entries enumerate in ascending position.
        /// </summary>
        private SortedDictionary<int, Variable> _variablesToFix;
        private ZipFile _zippedSaveFile;
        /// <summary>
        /// Raw bytes of the archive's "log" entry; the positions held in _variablesToFix point into
        /// this buffer.
        /// </summary>
        private byte[] _rpyLogFile;

        public MainWindow()
        {
            _variablesToFix = new SortedDictionary<int, Variable>();
            _variables = new ObservableCollection<Variable>();
            InitializeComponent();
        }

        private async void buttonLoadSaveFile_Click(object sender, RoutedEventArgs e)
        {
            // Open a saved game save:
            var fileDialog = new OpenFileDialog {
                Filter = "Ren'Py Save Files|*.save"
            };

            if (fileDialog.ShowDialog(this) == true)
            {
                // Clear out the previous variables:
                _variables.Clear();

                var path = fileDialog.FileName;

                // Prepare to update UI:
                ProgressBusy.Visibility = Visibility.Visible;

                try
                {
                    // Runs on a thread pool thread and replaces _variables with a new collection,
                    // which is why the view is rebuilt after the await rather than reused.
                    await Task.Run(() =>
                    {
                        // The previous archive keeps its file open until it is disposed.
                        _zippedSaveFile?.Dispose();
                        // Extract and read the next variables from the game log file:
                        _zippedSaveFile = ZipFile.Read(path);
                        // ElementAt(0) throws when the archive has no entry named "log", and that
                        // error reaches the catch below as a read failure.
                        var entry = _zippedSaveFile.SelectEntries("log").ElementAt(0);

                        using (var memoryStream = new MemoryStream())
                        {
                            entry.Extract(memoryStream);
                            _rpyLogFile = memoryStream.ToArray();
                        }

                        _variables = SaveDataCodec.ParseVariables(_rpyLogFile);
                        // Earlier edits are dropped because their positions belonged to the
                        // previous log.
                        _variablesToFix.Clear();
                    });
                }
                catch (Exception ex)
                {
                    // The grid was emptied above, and the log and archive may now belong to
                    // different files, so writing stays off until a load succeeds.
                    ProgressBusy.Visibility = Visibility.Collapsed;
                    buttonWriteSaveFile.IsEnabled = false;
                    MessageBox.Show("Unable to read save file (" + ex.Message + ").", "Whoops");
                    return;
                }

                // A fresh default view is needed because _variables is a different instance after
                // every load.
                _variablesView = CollectionViewSource.GetDefaultView(_variables);
                _variablesView.Filter = FilterVariable;

                dgVariables.ItemsSource = _variablesView;
                DataContext = _variables;

                // Done:
                ProgressBusy.Visibility = Visibility.Collapsed;
                buttonWriteSaveFile.IsEnabled = true;
                Title = "Ren'Py Save Editor - " + fileDialog.SafeFileName;
            }
        }

        /// <summary>
        /// Rows are hidden by the two checkboxes first: reserved names, then names containing a
        /// space or opcode 'X'. Whatever is left goes to the text filter. An indeterminate (null)
        /// checkbox counts as unchecked.
        /// </summary>
        private bool FilterVariable(object obj)
        {
            var variable = (Variable) obj;

            bool excludeRenpyVariables = false;
            bool excludeXRenpyVariables = false;

            if (CheckFilterRenpyVariables.IsChecked != null)
                if (CheckFilterRenpyVariables.IsChecked.Value)
                {
                    if (ReservedNames.ReservedWords.Contains(variable.Name))
                    {
                        excludeRenpyVariables = true;
                    }
                }

            if (CheckFilterXRenpyVariables.IsChecked != null)
                if (CheckFilterXRenpyVariables.IsChecked.Value)
                {
                    if (variable.Name.Contains(" ") || variable.OpCode == 'X')
                    {
                        excludeXRenpyVariables = true;
                    }
                }

            if (excludeRenpyVariables || excludeXRenpyVariables)
            {
                return false;
            }

            return FilterVariableByName(obj);
        }

        /// <summary>
        /// Name and Type match on a case-insensitive substring, so an empty filter shows every row.
        /// Values must match whole: filter "5" matches integer 5 but not 15, and "true" matches a
        /// boolean whose ToString gives "True".
        /// </summary>
        private bool FilterVariableByName(object obj)
        {
            if (((Variable) obj).Name.Contains(txtFilter.Text, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Type variables:
            if (((Variable) obj).Type.Contains(txtFilter.Text, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Integer variables:
            if (obj is IntegerVariable intVar)
            {
                if (string.Compare(intVar.Value.ToString(), txtFilter.Text, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }

            // Boolean variables:
            if (obj is BooleanVariable boolVar)
            {
                if (string.Compare(boolVar.Value.ToString(), txtFilter.Text, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }

            // String variables:
            if (obj is StringVariable strVar)
            {
                // For strings the exact comparison is the final answer, so no later check applies.
                return string.Compare(strVar.Value, txtFilter.Text, StringComparison.OrdinalIgnoreCase) == 0;
            }

            return false;
        }

        private void CheckFilterXRenpyVariables_Checked(object sender, RoutedEventArgs e)
        {
            // Before the first load there is no view, so checking a box does nothing.
            if (_variablesView == null) return;
            _variablesView.Refresh();
        }
        
        private void txtFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_variablesView == null) return;
            _variablesView.Refresh();
        }
        
        private async void buttonWriteSaveFile_Click(object sender, RoutedEventArgs e)
        {
            // Any row container with a validation error blocks the write. Items without a
            // generated container give null and are skipped, so only rows the grid has built are
            // checked.
            try
            {
                // Checks before processing
                var hasErrors = dgVariables.ItemsSource
                    .Cast<object>()
                    .Select(GetRowContainer)
                    .Where(container => container != null)
                    .Select(Validation.GetHasError)
                    .FirstOrDefault(hasError => hasError);

                if (hasErrors)
                {
                    MessageBox.Show("Data has errors, Please fix them first.", "OOPs");
                    return;
                }

                // Prepare interface to update UI:
                ProgressBusy.Visibility = Visibility.Visible;

                // The serialize and zip save run off the UI thread. An exception rethrown here
                // goes to the catch below.
                await Task.Run(new Action(WriteSaveFile));

                // After a write the grid is bound straight to the emptied list instead of the
                // filtered view, and writing stays off until another file is loaded.
                _variables.Clear();
                dgVariables.ItemsSource = _variables;
                ProgressBusy.Visibility = Visibility.Collapsed;
                Title = "Ren'Py Save Editor";

                MessageBox.Show("Save File modified successfully. Enjoy!", ":)", MessageBoxButton.OK);

                buttonWriteSaveFile.IsEnabled = false;
                _variablesToFix.Clear();
            }
            catch (Exception ex)
            {
                // Pending edits and the write button are left as they were, so the user can retry
                // the save.
                ProgressBusy.Visibility = Visibility.Collapsed;
                MessageBox.Show("Unable to write modified save file (" + ex.Message + ").", "Whoops");
            }
        }

        private DependencyObject GetRowContainer(object item)
        {
            return dgVariables.ItemContainerGenerator.ContainerFromItem(item);
        }

        /// <summary>
        /// Builds the new log from the loaded bytes plus the pending edits, swaps it into the
        /// archive, and saves back to the file the archive was read from.
        /// </summary>
        private void WriteSaveFile()
        {
            // The pending edits hold positions in _rpyLogFile, so it is replaced only once the save
            // succeeds, and a retry after a failed save starts from the same log.
            var savedLog = SaveDataCodec.SerializeSave(_rpyLogFile, _variablesToFix);

            // Replace the existing entry in the zip archive, then save
            _zippedSaveFile.RemoveSelectedEntries("log");
            // The old entry is removed first so the archive holds only one entry named "log".
            _zippedSaveFile.AddEntry("log", savedLog);
            _zippedSaveFile.Save();
            _rpyLogFile = savedLog;
        }

        private void dgVariables_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            // Placeholder
        }
        
        private void dgVariables_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Placeholder
        }

        /// <summary>
        /// Every committed row edit is recorded under its value position, overwriting an earlier
        /// edit of the same variable, so the last state of each row is what gets written.
        /// </summary>
        private void dgVariables_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            // Do not fail if no matchs for the key
            try
            {
                var variable = (Variable) e.Row.Item;

                // Adds field to fix later
                if (_variablesToFix.ContainsKey(variable.ValuePosition))
                {
                    // The stored reference is the grid's own object, so later changes to it, such
                    // as the truncation below, are what gets serialized.
                    _variablesToFix[variable.ValuePosition] = variable;
                }
                else
                {
                    _variablesToFix.Add(variable.ValuePosition, variable);
                }

                // Limit string values to 255 characters
                if (variable is StringVariable stringVariable)
                {
                    // Example: a 300-character value is cut to its first 255 characters. This runs
                    // after the row is recorded, but it changes the same object.
                    stringVariable.Value = stringVariable.Value.Length > 255 ? stringVariable.Value.Substring(0, 255) : stringVariable.Value;
                }
            }
            catch
            {
                // ignored
            }
        }
    }
}
