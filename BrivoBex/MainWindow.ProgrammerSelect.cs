/*
 * Event handlers that keep the programmer page in step with its selectors. Picking a chip family
 * sets static view-model flags, refills the chip-type list from
 * MainWindowViewModel.productProgrammerModels and preselects one chip type. Picking a chip type
 * stores that chip's index in ProgClass and passes its name to HandleProgChips. The reset selector
 * and the DFlash checkbox update a warning or the flash size text and start address on
 * productModels.
 */
using BrivoBex.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Remoting.Messaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Xml.Linq;
namespace BrivoBex
{
    using System.Windows;
    using System.Windows.Controls;
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : Panuon.UI.Silver.WindowX
    {
        private void ProgrammerChipSelect_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (BrivoBex.ViewModels.MainWindowViewModel.productProgrammerModels.Count <= 0)
            {
                return;
            }
            // Contains matches any item text that has either name inside it. The DCSKEY tab and
            // DCSKEYflag always change together.
            if (this.ProgrammerChipSelect.SelectedItem.ToString().Contains("G32R501") || this.ProgrammerChipSelect.SelectedItem.ToString().Contains("G32R502"))
            {
                DCSKEY_Tab.Visibility = Visibility.Visible;
                BrivoBex.ViewModels.MainWindowViewModel.DCSKEYflag = true;
            }
            else
            {
                DCSKEY_Tab.Visibility = Visibility.Collapsed;
                BrivoBex.ViewModels.MainWindowViewModel.DCSKEYflag = false;
            }
            if (this.ProgrammerChipSelect.SelectedItem.ToString().Contains("APM32L072"))
            {
                BrivoBex.ViewModels.MainWindowViewModel.L072Mark = true;
            }
            else
            {
                BrivoBex.ViewModels.MainWindowViewModel.L072Mark = false;
            }
            // Every model whose Type equals the family text adds its chips, because the loop does
            // not break. If several chips have Index "0", the last one found becomes the default
            // in p.
            this.ProgrammerChipTypeSelect.Items.Clear();
            string p = "";
            foreach (BrivoBex.ViewModels.ProductPROGModel pPROGModel in BrivoBex.ViewModels.MainWindowViewModel.productProgrammerModels)
            {
                if (pPROGModel.Type.Equals(this.ProgrammerChipSelect.SelectedItem.ToString()))
                {
                    foreach (BrivoBex.ViewModels.CoordsChip coordsChip in pPROGModel.Chips)
                    {
                        this.ProgrammerChipTypeSelect.Items.Add(coordsChip.Name);
                        if (coordsChip.Index.Equals("0"))
                        {
                            p = coordsChip.Name;
                        }
                    }
                }
            }
            // p stays empty if no chip has index "0". CmbOperstionItemChanged is called even in
            // that case.
            this.ProgrammerChipTypeSelect.SelectedItem = p;
            this.CmbOperstionItemChanged(p);
        }

        private void ProgrammerChipTypeSelect_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The Items.Count check makes this handler return while the type list is empty, such
            // as during the family handler's clear and refill.
            if (BrivoBex.ViewModels.MainWindowViewModel.productProgrammerModels.Count <= 0 || this.ProgrammerChipTypeSelect.Items.Count == 0)
            {
                return;
            }
            List<BrivoBex.ViewModels.CoordsChip> list = null;
            foreach (BrivoBex.ViewModels.ProductPROGModel pPROGModel in BrivoBex.ViewModels.MainWindowViewModel.productProgrammerModels)
            {
                // Only the first model with a matching Type is used here. The family handler adds
                // chips from every matching model.
                if (pPROGModel.Type.Equals(this.ProgrammerChipSelect.SelectedItem.ToString()))
                {
                    list = pPROGModel.Chips;
                    break;
                }
            }
            // If no model matches the selected family, the type list is emptied instead of keeping
            // stale chip names.
            if (list == null)
            {
                this.ProgrammerChipTypeSelect.Items.Clear();
                return;
            }
            foreach (BrivoBex.ViewModels.CoordsChip coordsChip in list)
            {
                if (coordsChip.Name.Equals(this.ProgrammerChipTypeSelect.SelectedItem.ToString()))
                {
                    // Index is stored as text. Convert.ToInt32 throws FormatException if it is not
                    // numeric, and then HandleProgChips is not reached.
                    BrivoBex.ViewModels.ProgClass.productnumberProgrammer = Convert.ToInt32(coordsChip.Index);
                    this.HandleProgChips(this.ProgrammerChipTypeSelect.SelectedItem.ToString());
                    break;
                }
            }
        }
        private void ProgrammerCommResetSelect_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Only index 1 shows the Warn14 message box and writes it to the log. Other choices
            // pass silently.
            if (this.ProgrammerCommResetSelect.SelectedIndex == 1)
            {
                MessageBox.Show(this.FindResource("Warn14").ToString(), this.FindResource("Warn1").ToString(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Warn(this.FindResource("Warn14"));
            }
        }
        
        private void DFlashSelect_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // The size is shown in hexadecimal. For example, a DFlashSize of 4096 gives "DFlash
            // Size : 0x1000", and programming then starts at the DFlash start address.
            MainWindow.productModels.DflashSize = "DFlash Size : 0x" + BrivoBex.ViewModels.MainWindowViewModel.DFlashSize.ToString("X");
            MainWindow.productModels.BeginAddressProg = BrivoBex.ViewModels.MainWindowViewModel.DflashStartAddress;
        }

        private void DFlashSelect_UnChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Unchecking restores the PFlash size text and start address, so the two handlers
            // always leave productModels matching the checkbox.
            MainWindow.productModels.DflashSize = "PFlash Size : 0x" + BrivoBex.ViewModels.MainWindowViewModel.PFlashSize.ToString("X");
            MainWindow.productModels.BeginAddressProg = BrivoBex.ViewModels.MainWindowViewModel.PflashStartAddress;
        }
    }
}
