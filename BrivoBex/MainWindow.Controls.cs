/*
 * Looks up the window's named XAML elements, stores each in a field of the window, and subscribes
 * the window's event handlers to them. ConnectNamedElements works tab by tab, casting each
 * FindName result to its expected control type. Three controls are found by searching a
 * container's logical tree with FindLogicalDescendants rather than by name: a combo box on the COM
 * tab, a check box on the programming tab, and the buttons inside two option panels. Those
 * searches exclude controls by comparing against fields that must already be assigned, so the
 * lookups must keep their order. The window's XAML must be loaded first, because FindName searches
 * that content's name scope.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BrivoBex
{
    public partial class MainWindow : Panuon.UI.Silver.WindowX
    {
        /// <summary>
        /// Lazily walks the logical tree below parent, depth first, and yields every element of
        /// type T. A node is yielded before its own descendants, and siblings come in GetChildren
        /// order. For a tab holding a Grid with children ComboBox A and a StackPanel that holds
        /// ComboBox B, the order is A then B. Because it is an iterator, nothing is walked until
        /// the result is enumerated, and FirstOrDefault stops the walk at the first match. Each
        /// level of depth adds one nested iterator. The parent itself is never yielded.
        /// </summary>
        static IEnumerable<T> FindLogicalDescendants<T>(DependencyObject parent) where T : DependencyObject
        {
            // Logical children can include plain objects such as string content as well as
            // elements, so each one is typed as object here.
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                DependencyObject dependencyChild = child as DependencyObject;
                // A non-DependencyObject child is neither a match nor searched further, because it
                // can have no logical children of its own.
                if (dependencyChild == null)
                    continue;

                // The as test matches T and any type derived from it. A RadioButton is not a
                // CheckBox, so a search for CheckBox skips radio buttons.
                T match = dependencyChild as T;
                if (match != null)
                    yield return match;

                // The walk also descends into a node that matched, so a T nested inside another T
                // is yielded after its container.
                foreach (T descendant in FindLogicalDescendants<T>(dependencyChild))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Assigns all the control fields and attaches the handlers. It should run only once per
        /// window, because each += adds a further subscription, and a second call would make every
        /// handler run twice per event. A name missing from the XAML leaves the cast result null.
        /// That stays hidden for fields that get no handler, but throws NullReferenceException at
        /// the next += for fields that do. A wrong element type throws InvalidCastException at the
        /// cast.
        /// </summary>
        void ConnectNamedElements()
        {
            // Stores this instance in myMainWindow before any handler is wired, so the field is
            // already set when a handler runs and reads it.
            myMainWindow = this;
            // These are window-level events. Loaded fires later, after layout, so
            // MainWindow_Loaded can rely on every field below being set.
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            SizeChanged += MainWindow_SizeChanged;

            // Connection selection controls. Each field is assigned before its handler is
            // attached, so the handler can read the field when it fires.
            LanguageSelect = (ComboBox)FindName("LanguageSelect");
            LanguageSelect.SelectionChanged += LanguageSelect_SelectionChanged;
            CommunicationSelect = (ComboBox)FindName("CommunicationSelect");
            CommunicationSelect.SelectionChanged += CommunicationSelect_SelectionChanged;
            ConnectBtn = (Button)FindName("ConnectBtn");
            ConnectBtn.Click += ConnectBtn_Click;
            // The communication-mode TabControl is stored without a handler.
            CommunicationMode = (TabControl)FindName("CommunicationMode");

            // COM tab section.
            COM_Tab = (TabItem)FindName("COM_Tab");
            ComSelect = (ComboBox)FindName("ComSelect");
            ComRefreshBtn = (Button)FindName("ComRefreshBtn");
            ComRefreshBtn.Click += ComRefreshBtn_Click;
            BaudrateSelect = (ComboBox)FindName("BaudrateSelect");
            // These two fields hold individual ComboBoxItem entries of the baud rate list, not
            // separate combo boxes.
            BaudrateSelect_1 = (ComboBoxItem)FindName("BaudrateSelect_1");
            BaudrateSelect_2 = (ComboBoxItem)FindName("BaudrateSelect_2");
            TimeOutCom = (TextBox)FindName("TimeOutCom");
            ChipTypeSelect = (ComboBox)FindName("ChipTypeSelect");
            PidCom = (TextBox)FindName("PidCom");
            FWVersionCom = (TextBox)FindName("FWVersionCom");
            // Finds the one unnamed combo box on the COM tab: the first ComboBox in tree order
            // that is none of the three named ones. For example, if the tab holds ComSelect,
            // BaudrateSelect, X and ChipTypeSelect in that order, X is chosen. The exclusions work
            // only because those three fields were assigned above. The found control is not kept
            // in a field.
            ComboBox comModeSelect = FindLogicalDescendants<ComboBox>(COM_Tab)
                .FirstOrDefault(x => x != ComSelect && x != BaudrateSelect && x != ChipTypeSelect);
            // If the tab has no such combo box, no handler is attached and nothing fails.
            if (comModeSelect != null)
                comModeSelect.SelectionChanged += ComModeSelect_SelectionChanged;

            // USB tab section. Only the device list and the refresh button get handlers; the text
            // boxes are stored for other code to read or write.
            USB_Tab = (TabItem)FindName("USB_Tab");
            UsbSelect = (ComboBox)FindName("UsbSelect");
            UsbSelect.SelectionChanged += UsbSelect_SelectionChanged;
            UsbRefreshBtn = (Button)FindName("UsbRefreshBtn");
            UsbRefreshBtn.Click += UsbRefreshBtn_Click;
            PidUsb = (TextBox)FindName("PidUsb");
            VidUsb = (TextBox)FindName("VidUsb");
            DeviceNameUsb = (TextBox)FindName("DeviceNameUsb");
            ProductIdUsb = (TextBox)FindName("ProductIdUsb");
            FlashSizeUsb = (TextBox)FindName("FlashSizeUsb");
            VersionUsb = (TextBox)FindName("VersionUsb");
            FactoryUsb = (TextBox)FindName("FactoryUsb");
            SerialNumberUsb = (TextBox)FindName("SerialNumberUsb");
            TypeUsb = (TextBox)FindName("TypeUsb");
            SizeUsb = (TextBox)FindName("SizeUsb");

            // PROG tab section. Changes to the device, chip, chip type and reset mode have
            // handlers; the power, protocol and speed selectors and the address, size and ID boxes
            // are only stored.
            PROG_Tab = (TabItem)FindName("PROG_Tab");
            ProgSelect = (ComboBox)FindName("ProgSelect");
            ProgSelect.SelectionChanged += ProgSelect_SelectionChanged;
            ProgRefreshBtn = (Button)FindName("ProgRefreshBtn");
            ProgRefreshBtn.Click += ProgRefreshBtn_Click;
            ProgChipSelect = (ComboBox)FindName("ProgChipSelect");
            ProgChipSelect.SelectionChanged += ProgChipSelect_SelectionChanged;
            ProgChipTypeSelect = (ComboBox)FindName("ProgChipTypeSelect");
            ProgChipTypeSelect.SelectionChanged += ProgChipTypeSelect_SelectionChanged;
            ProgExternalPowerSelect = (ComboBox)FindName("ProgExternalPowerSelect");
            ProgCommProtocolSelect = (ComboBox)FindName("ProgCommProtocolSelect");
            ProgCommResetSelect = (ComboBox)FindName("ProgCommResetSelect");
            ProgCommResetSelect.SelectionChanged += ProgCommResetSelect_SelectionChanged;
            ProgCommSpeedSelect = (ComboBox)FindName("ProgCommSpeedSelect");
            ProgBaseAddress = (TextBox)FindName("ProgBaseAddress");
            ProgFlashSize = (TextBox)FindName("ProgFlashSize");
            ProgDeviceID = (TextBox)FindName("ProgDeviceID");

            // LINK tab section. The fields use the LINK spelling while the handlers use Link, and
            // LINKSelect gets no selection handler here.
            LINK_Tab = (TabItem)FindName("LINK_Tab");
            LINKSelect = (ComboBox)FindName("LINKSelect");
            LINKRefreshBtn = (Button)FindName("LINKRefreshBtn");
            LINKRefreshBtn.Click += LinkRefreshBtn_Click;
            LINKChipSelect = (ComboBox)FindName("LINKChipSelect");
            LINKChipSelect.SelectionChanged += LinkChipSelect_SelectionChanged;
            LINKChipTypeSelect = (ComboBox)FindName("LINKChipTypeSelect");
            LINKChipTypeSelect.SelectionChanged += LinkChipTypeSelect_SelectionChanged;

            // Programmer tab section. It follows the PROG tab's pattern and adds a buzzer
            // selector.
            Programmer_Tab = (TabItem)FindName("Programmer_Tab");
            ProgrammerSelect = (ComboBox)FindName("ProgrammerSelect");
            ProgrammerSelect.SelectionChanged += ProgrammerSelect_SelectionChanged;
            ProgrammerRefreshBtn = (Button)FindName("ProgrammerRefreshBtn");
            ProgrammerRefreshBtn.Click += ProgrammerRefreshBtn_Click;
            ProgrammerChipSelect = (ComboBox)FindName("ProgrammerChipSelect");
            ProgrammerChipSelect.SelectionChanged += ProgrammerChipSelect_SelectionChanged;
            ProgrammerChipTypeSelect = (ComboBox)FindName("ProgrammerChipTypeSelect");
            ProgrammerChipTypeSelect.SelectionChanged += ProgrammerChipTypeSelect_SelectionChanged;
            ProgrammerExternalPowerSelect = (ComboBox)FindName("ProgrammerExternalPowerSelect");
            ProgrammerCommProtocolSelect = (ComboBox)FindName("ProgrammerCommProtocolSelect");
            ProgrammerCommResetSelect = (ComboBox)FindName("ProgrammerCommResetSelect");
            ProgrammerCommResetSelect.SelectionChanged += ProgrammerCommResetSelect_SelectionChanged;
            ProgrammerCommSpeedSelect = (ComboBox)FindName("ProgrammerCommSpeedSelect");
            ProgrammerBuzzerSelect = (ComboBox)FindName("ProgrammerBuzzerSelect");
            ProgrammerBaseAddress = (TextBox)FindName("ProgrammerBaseAddress");
            ProgrammerFlashSize = (TextBox)FindName("ProgrammerFlashSize");
            ProgrammerDeviceID = (TextBox)FindName("ProgrammerDeviceID");

            // Toolbar buttons and the operation TabControl, whose SelectionChanged handler runs
            // whenever the selected operation tab changes.
            MergeFileBtn = (Button)FindName("MergeFileBtn");
            MergeFileBtn.Click += MergeFileBtn_Click;
            AutoOperationBtn = (Button)FindName("AutoOperationBtn");
            AutoOperationBtn.Click += AutoOperationBtn_Click;
            DocumentBtn = (Button)FindName("DocumentBtn");
            DocumentBtn.Click += DocumentBtn_Click;
            TabControl_Operation = (TabControl)FindName("TabControl_Operation");
            TabControl_Operation.SelectionChanged += TabControl_Operation_SelectionChanged;

            // DCS key tab section. WARN is a TextBlock stored for other code to use.
            DCSKEY_Tab = (TabItem)FindName("DCSKEY_Tab");
            WARN = (TextBlock)FindName("WARN");
            DCSAddressText0 = (TextBox)FindName("DCSAddressText0");
            // All eight address boxes share DCSAddressText_LostFocus, which receives the box that
            // lost focus as its sender argument.
            DCSAddressText0.LostFocus += DCSAddressText_LostFocus;
            DCSAddressText1 = (TextBox)FindName("DCSAddressText1");
            DCSAddressText1.LostFocus += DCSAddressText_LostFocus;
            DCSAddressText2 = (TextBox)FindName("DCSAddressText2");
            DCSAddressText2.LostFocus += DCSAddressText_LostFocus;
            DCSAddressText3 = (TextBox)FindName("DCSAddressText3");
            DCSAddressText3.LostFocus += DCSAddressText_LostFocus;
            DCSAddressText4 = (TextBox)FindName("DCSAddressText4");
            DCSAddressText4.LostFocus += DCSAddressText_LostFocus;
            DCSAddressText5 = (TextBox)FindName("DCSAddressText5");
            DCSAddressText5.LostFocus += DCSAddressText_LostFocus;
            DCSAddressText6 = (TextBox)FindName("DCSAddressText6");
            DCSAddressText6.LostFocus += DCSAddressText_LostFocus;
            DCSAddressText7 = (TextBox)FindName("DCSAddressText7");
            DCSAddressText7.LostFocus += DCSAddressText_LostFocus;
            BtnRestoreDefault = (Button)FindName("BtnRestoreDefault");
            BtnRestoreDefault.Click += BtnRestoreDefault_Click;
            BtnConfirmConfiguration = (Button)FindName("BtnConfirmConfiguration");
            BtnConfirmConfiguration.Click += BtnConfirmConfiguration_Click;

            // Programming tab section.
            ProgText_Tab = (TabItem)FindName("ProgText_Tab");
            CmbOperstion = (ComboBox)FindName("CmbOperstion");
            EraseAllProg = (RadioButton)FindName("EraseAllProg");
            ErasePageProg = (RadioButton)FindName("ErasePageProg");
            OptionByteSelect = (CheckBox)FindName("OptionByteSelect");
            // Checking and unchecking go to separate handlers. The Indeterminate event is not
            // wired, so a three-state box entering that state runs neither handler.
            OptionByteSelect.Checked += OptionByteSelect_Checked;
            OptionByteSelect.Unchecked += OptionByteSelect_UnChecked;
            OffLineNumber = (CheckBox)FindName("OffLineNumber");
            OffLineNumberText = (TextBox)FindName("OffLineNumberText");
            OffLineRemainNumber = (Button)FindName("OffLineRemainNumber");
            OffLineRemainNumber.Click += OffLineRemainNumber_Click;
            OffLineRemainNumberText = (TextBox)FindName("OffLineRemainNumberText");
            SNenable = (CheckBox)FindName("SNenable");
            SNaddressText = (TextBox)FindName("SNaddressText");
            SNaddressText.LostFocus += SNaddressText_LostFocus;
            SNOriginText = (TextBox)FindName("SNOriginText");
            SNIncText = (TextBox)FindName("SNIncText");
            DefaultConfig = (Button)FindName("DefaultConfig");
            DefaultConfig.Click += DefaultConfig_Click;
            WriteConfig = (Button)FindName("WriteConfig");
            WriteConfig.Click += WriteConfig_Click;
            ReadConfig = (Button)FindName("ReadConfig");
            ReadConfig.Click += ReadConfig_Click;
            LatestFWVersion = (TextBox)FindName("LatestFWVersion");
            CurrentFWVersion = (TextBox)FindName("CurrentFWVersion");
            FWUpdate = (Button)FindName("FWUpdate");
            FWUpdate.Click += FWUpdate_Click;
            FWVersion = (Button)FindName("FWVersion");
            FWVersion.Click += FWVersion_Click;
            // Finds the unnamed check box on this tab: the first CheckBox in tree order that is
            // none of the three named ones. The radio buttons above are not CheckBox instances and
            // are never candidates. The exclusions depend on OptionByteSelect, OffLineNumber and
            // SNenable having been assigned above.
            CheckBox dFlashSelect = FindLogicalDescendants<CheckBox>(ProgText_Tab)
                .FirstOrDefault(x => x != OptionByteSelect && x != OffLineNumber && x != SNenable);
            // When a match exists, both its Checked and Unchecked events are wired. Otherwise the
            // box is simply absent from the logic.
            if (dFlashSelect != null)
            {
                dFlashSelect.Checked += DFlashSelect_Checked;
                dFlashSelect.Unchecked += DFlashSelect_UnChecked;
            }
            AddFile = (Button)FindName("AddFile");
            AddFile.Click += AddFile_Click;
            RemoveFile = (Button)FindName("RemoveFile");
            RemoveFile.Click += RemoveFile_Click;

            // Program file rows. Row 0 uses its own handlers, ProgFileAddressLostFocus and
            // ProgSelectUpdateText_Click, and has no address TextBlock.
            ProgFile0 = (Grid)FindName("ProgFile0");
            ProgFilePathUpdateText0 = (TextBox)FindName("ProgFilePathUpdateText0");
            ProgFilePathUpdateText0.LostFocus += ProgFileAddressLostFocus;
            ProgFilePathText = (TextBox)FindName("ProgFilePathText");
            ProgSelectUpdateText = (Button)FindName("ProgSelectUpdateText");
            ProgSelectUpdateText.Click += ProgSelectUpdateText_Click;
            // Rows 1 to 4 share ProgFilePathUpdateTextLostFocus and ProgSelectUpdateTextClick, so
            // those handlers receive the row's text box or button as the sender.
            ProgFile1 = (Grid)FindName("ProgFile1");
            Address1 = (TextBlock)FindName("Address1");
            ProgFilePathUpdateText1 = (TextBox)FindName("ProgFilePathUpdateText1");
            ProgFilePathUpdateText1.LostFocus += ProgFilePathUpdateTextLostFocus;
            ProgFilePathText1 = (TextBox)FindName("ProgFilePathText1");
            ProgSelectUpdateText1 = (Button)FindName("ProgSelectUpdateText1");
            ProgSelectUpdateText1.Click += ProgSelectUpdateTextClick;
            ProgFile2 = (Grid)FindName("ProgFile2");
            Address2 = (TextBlock)FindName("Address2");
            ProgFilePathUpdateText2 = (TextBox)FindName("ProgFilePathUpdateText2");
            ProgFilePathUpdateText2.LostFocus += ProgFilePathUpdateTextLostFocus;
            ProgFilePathText2 = (TextBox)FindName("ProgFilePathText2");
            ProgSelectUpdateText2 = (Button)FindName("ProgSelectUpdateText2");
            ProgSelectUpdateText2.Click += ProgSelectUpdateTextClick;
            ProgFile3 = (Grid)FindName("ProgFile3");
            Address3 = (TextBlock)FindName("Address3");
            ProgFilePathUpdateText3 = (TextBox)FindName("ProgFilePathUpdateText3");
            ProgFilePathUpdateText3.LostFocus += ProgFilePathUpdateTextLostFocus;
            ProgFilePathText3 = (TextBox)FindName("ProgFilePathText3");
            ProgSelectUpdateText3 = (Button)FindName("ProgSelectUpdateText3");
            ProgSelectUpdateText3.Click += ProgSelectUpdateTextClick;
            ProgFile4 = (Grid)FindName("ProgFile4");
            Address4 = (TextBlock)FindName("Address4");
            ProgFilePathUpdateText4 = (TextBox)FindName("ProgFilePathUpdateText4");
            ProgFilePathUpdateText4.LostFocus += ProgFilePathUpdateTextLostFocus;
            ProgFilePathText4 = (TextBox)FindName("ProgFilePathText4");
            ProgSelectUpdateText4 = (Button)FindName("ProgSelectUpdateText4");
            ProgSelectUpdateText4.Click += ProgSelectUpdateTextClick;
            // Offline and online download buttons.
            OfflineDown = (Button)FindName("OfflineDown");
            OfflineDown.Click += OfflineDown_Click;
            OnlineDown = (Button)FindName("OnlineDown");
            OnlineDown.Click += OnlineDown_Click;

            // Read tab section. SubmitBtnReadText is stored but no handler is attached here.
            ReadText_Tab = (TabItem)FindName("ReadText_Tab");
            AddressReadText = (TextBox)FindName("AddressReadText");
            AddressReadText.LostFocus += AddressReadText_LostFocus;
            DataLengthReadText = (TextBox)FindName("DataLengthReadText");
            DataLengthReadText.LostFocus += DataLengthReadText_LostFocus;
            SubmitBtnReadText = (Button)FindName("SubmitBtnReadText");
            SaveBtnReadText = (Button)FindName("SaveBtnReadText");
            SaveBtnReadText.Click += SaveBtnReadText_Click;
            // The width radio buttons use Click, which fires on user clicks. Setting IsChecked
            // from code does not raise it.
            Radio8ReadText = (RadioButton)FindName("Radio8ReadText");
            Radio8ReadText.Click += Radio8ReadText_Click;
            Radio16ReadText = (RadioButton)FindName("Radio16ReadText");
            Radio16ReadText.Click += Radio16ReadText_Click;
            Radio32ReadText = (RadioButton)FindName("Radio32ReadText");
            Radio32ReadText.Click += Radio32ReadText_Click;
            // Only the 32-bit grid gets edit handlers. BeginningEdit fires before a cell enters
            // edit mode, and CellEditEnding fires as the edit is committed or cancelled.
            DgReadDataRead32Text = (DataGrid)FindName("DgReadDataRead32Text");
            DgReadDataRead32Text.CellEditEnding += DgReadData_CellEditEnding;
            DgReadDataRead32Text.BeginningEdit += DgReadData_BeginningEdit;
            DgReadDataRead16Text = (DataGrid)FindName("DgReadDataRead16Text");
            DgReadDataRead8Text = (DataGrid)FindName("DgReadDataRead8Text");

            // Update tab section.
            UpdateText_Tab = (TabItem)FindName("UpdateText_Tab");
            BtnSelectUpdateText = (Button)FindName("BtnSelectUpdateText");
            BtnSelectUpdateText.Click += BtnSelectUpdateText_Click;
            TxtStartAddressUpdateText = (TextBox)FindName("TxtStartAddressUpdateText");
            TxtStartAddressUpdateText.LostFocus += TxtStartAddressUpdateText_LostFocus;
            // ChkEraseUsed and ChkEraseAll are RadioButtons despite their prefix, while
            // AutoChkEraseUsed on the auto tab is a CheckBox. Each cast must match the element
            // type in the XAML.
            ChkEraseUsed = (RadioButton)FindName("ChkEraseUsed");
            ChkEraseAll = (RadioButton)FindName("ChkEraseAll");
            ChkCheck = (CheckBox)FindName("ChkCheck");
            ChkRun = (CheckBox)FindName("ChkRun");
            ChkDownload = (CheckBox)FindName("ChkDownload");
            DfuFileAddress = (GroupBox)FindName("DfuFileAddress");
            DfuAddrControls = (ItemsControl)FindName("DfuAddrControls");
            BtnRunUpdateText = (Button)FindName("BtnRunUpdateText");
            BtnRunUpdateText.Click += BtnRunUpdateText_Click;
            BtnCRCcheck = (Button)FindName("BtnCRCcheck");
            BtnCRCcheck.Click += BtnCRCText_Click;

            // Option byte tab section. The Border fields are stored for other code to use.
            OBText_Tab = (TabItem)FindName("OBText_Tab");
            RDPBorder = (Border)FindName("RDPBorder");
            CmbRDP = (ComboBox)FindName("CmbRDP");
            BtnCancelProtect = (Button)FindName("BtnCancelProtect");
            BtnCancelProtect.Click += BtnCancelProtect_Click;
            BORLEVBorder = (Border)FindName("BORLEVBorder");
            BORLEV = (ComboBox)FindName("BORLEV");
            UserDataBorder = (Border)FindName("UserDataBorder");
            // Each of the two user data boxes has its own LostFocus handler.
            TxtData0 = (TextBox)FindName("TxtData0");
            TxtData0.LostFocus += TxtData0_LostFocus;
            TxtData1 = (TextBox)FindName("TxtData1");
            TxtData1.LostFocus += TxtData1_LostFocus;
            // BtnReadOption is a StackPanel, not a button. The click handler goes on the first
            // Button found inside it, and if it contains none, no handler is attached.
            BtnReadOption = (StackPanel)FindName("BtnReadOption");
            Button readOptionButton = FindLogicalDescendants<Button>(BtnReadOption).FirstOrDefault();
            if (readOptionButton != null)
                readOptionButton.Click += BtnReadOption_Click;
            // Same lookup for the update panel. Its first Button is taken, and any further buttons
            // in the panel stay unwired.
            BtnUpdateOption = (StackPanel)FindName("BtnUpdateOption");
            Button updateOptionButton = FindLogicalDescendants<Button>(BtnUpdateOption).FirstOrDefault();
            if (updateOptionButton != null)
                updateOptionButton.Click += BtnUpdateOption_Click;
            // ItemsControl and Grid containers for the user, key and write protection
            // configuration, stored without handlers.
            UserF003ConfigControl = (ItemsControl)FindName("UserF003ConfigControl");
            UserConfig_Special = (Grid)FindName("UserConfig_Special");
            CmbSWD = (ComboBox)FindName("CmbSWD");
            UserKeyConfigControl = (ItemsControl)FindName("UserKeyConfigControl");
            UserConfigControl = (ItemsControl)FindName("UserConfigControl");
            WriteProtectBorder = (Border)FindName("WriteProtectBorder");
            WriteProtectControl = (ItemsControl)FindName("WriteProtectControl");

            // Erase tab section. The search box uses KeyDown, which is raised for each key press
            // while it has focus.
            EraseText_Tab = (TabItem)FindName("EraseText_Tab");
            SearchText = (TextBox)FindName("SearchText");
            SearchText.KeyDown += SearchText_KeyDown;
            EraseSearch = (Button)FindName("EraseSearch");
            EraseSearch.Click += EraseSearch_Click;
            EraseSelect = (Button)FindName("EraseSelect");
            EraseSelect.Click += EraseSelect_Click;
            EraseSelected = (Button)FindName("EraseSelected");
            EraseSelected.Click += EraseSelected_Click;
            EraseAll = (Button)FindName("EraseAll");
            EraseAll.Click += EraseAll_Click;
            EraseItemsControl = (ItemsControl)FindName("EraseItemsControl");

            // Merge file tab section. The format radio buttons react only to user clicks.
            MergeFileText_Tab = (TabItem)FindName("MergeFileText_Tab");
            radioButtonHex = (RadioButton)FindName("radioButtonHex");
            radioButtonHex.Click += radioButtonHex_Click;
            radioButtonBin = (RadioButton)FindName("radioButtonBin");
            radioButtonBin.Click += radioButtonBin_Click;
            radioButtonS19 = (RadioButton)FindName("radioButtonS19");
            radioButtonS19.Click += radioButtonS19_Click;
            // The merge rows follow the program rows' pattern. Row 0 has its own handlers and row
            // 1 uses the shared handler pair.
            MergeFile0 = (Grid)FindName("MergeFile0");
            MergeFilePathUpdateText0 = (TextBox)FindName("MergeFilePathUpdateText0");
            MergeFilePathUpdateText0.LostFocus += MergeFileAddressLostFocus;
            txtFile1 = (TextBox)FindName("txtFile1");
            MergeSelectUpdateText = (Button)FindName("MergeSelectUpdateText");
            MergeSelectUpdateText.Click += MergeSelectUpdateText_Click;
            MergeFile1 = (Grid)FindName("MergeFile1");
            MergeAddress1 = (TextBlock)FindName("MergeAddress1");
            MergeFilePathUpdateText1 = (TextBox)FindName("MergeFilePathUpdateText1");
            MergeFilePathUpdateText1.LostFocus += MergeFilePathUpdateTextLostFocus;
            txtFile2 = (TextBox)FindName("txtFile2");
            MergeSelectUpdateText1 = (Button)FindName("MergeSelectUpdateText1");
            MergeSelectUpdateText1.Click += MergeSelectUpdateTextClick;
            // Output path box, save button and generate button for the merge result.
            MergeFile2 = (Grid)FindName("MergeFile2");
            saveText2 = (TextBox)FindName("saveText2");
            savebtn = (Button)FindName("savebtn");
            savebtn.Click += savebtn_Click;
            generate = (Button)FindName("generate");
            generate.Click += generate_Click;

            // Automatic operation tab section. AutoDownload, AutoOptionBytes and AutoChkRun handle
            // only Checked, so unchecking them runs no handler from here.
            AutoUpdateText_Tab = (TabItem)FindName("AutoUpdateText_Tab");
            AutoEraseAll = (CheckBox)FindName("AutoEraseAll");
            AutoDownload = (CheckBox)FindName("AutoDownload");
            AutoDownload.Checked += AutoDownload_Checked;
            AutoOptionBytes = (CheckBox)FindName("AutoOptionBytes");
            AutoOptionBytes.Checked += AutoOptionBytes_Checked;
            AutoBtnRunUpdateText = (Button)FindName("AutoBtnRunUpdateText");
            AutoBtnRunUpdateText.Click += AutoBtnRunUpdateText_Click;
            AutoTxtFilePathUpdateText = (TextBox)FindName("AutoTxtFilePathUpdateText");
            AutoBtnSelectUpdateText = (Button)FindName("AutoBtnSelectUpdateText");
            // Shares BtnSelectUpdateText_Click with the update tab's select button, so that
            // handler is reached from two buttons and gets the clicked one as its sender.
            AutoBtnSelectUpdateText.Click += BtnSelectUpdateText_Click;
            AutoTxtStartAddressUpdateText = (TextBox)FindName("AutoTxtStartAddressUpdateText");
            AutoTxtStartAddressUpdateText.LostFocus += AutoTxtStartAddressUpdateText_LostFocus;
            AutoChkEraseUsed = (CheckBox)FindName("AutoChkEraseUsed");
            AutoChkCheck = (CheckBox)FindName("AutoChkCheck");
            AutoChkRun = (CheckBox)FindName("AutoChkRun");
            AutoChkRun.Checked += AutoChkRun_Checked;
            AutoChkDownload = (CheckBox)FindName("AutoChkDownload");

            // Serial debugging tab section.
            SerialDebugging_Tab = (TabItem)FindName("SerialDebugging_Tab");
            ReceiveDataBox = (RichTextBox)FindName("ReceiveDataBox");
            RxLength = (TextBlock)FindName("RxLength");
            BtnClearText = (Button)FindName("BtnClearText");
            BtnClearText.Click += BtnClearText_Click;
            SendDataText = (RichTextBox)FindName("SendDataText");
            // SendDataText reports through LostFocus, so its handler runs when focus leaves the
            // box, not on each edit.
            SendDataText.LostFocus += SendDataText_LostFocus;
            TxLength = (TextBlock)FindName("TxLength");
            BtnSendText = (Button)FindName("BtnSendText");
            BtnSendText.Click += BtnSendText_Click;

            // Logger, log buttons and progress bar sit outside the tab sections and are shared by
            // all of them.
            RtbLogger = (RichTextBox)FindName("RtbLogger");
            BtnSave = (Button)FindName("BtnSave");
            BtnSave.Click += BtnSave_Click;
            BtnClear = (Button)FindName("BtnClear");
            BtnClear.Click += BtnClear_Click;
            ProgressBarShow = (ProgressBar)FindName("ProgressBarShow");
            // ValueChanged fires on every change of Value, including changes made from code, so
            // each progress update runs ProgressBar_ValueChanged.
            ProgressBarShow.ValueChanged += ProgressBar_ValueChanged;
        }
    }
}
