/*
 * Refreshes combo box item lists, keeping the current selection if it is still present and
 * otherwise selecting the first item.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor;

public partial class MainWindow : Window
{
    private static void RebindMachineCombo(ComboBox box, IList<MachineRecord> machines)
    {
        // Read before ItemsSource is replaced, while the old selection is still available.
        long? previous = (box.SelectedItem as MachineRecord)?.Id;
        box.ItemsSource = machines;
        // Matches by Id, so a new record for the same machine stays selected; the list must be
        // non-empty.
        box.SelectedItem = machines.FirstOrDefault(m => m.Id == previous) ?? machines[0];
    }

    private static void RebindTextCombo(ComboBox box, IList<string> items)
    {
        string? previous = box.SelectedItem as string;
        box.ItemsSource = items;
        box.SelectedItem = items.Contains(previous ?? "") ? previous : items[0];
    }
}
