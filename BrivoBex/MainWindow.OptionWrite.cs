/*
 * Builds the device's option-byte image from the window's controls and the product tables, then
 * writes it over DFU, a serial ISP link or a programmer, and also handles read-protection removal,
 * COM port refresh and ISP reconnects. BtnUpdateOption_Click starts a background thread, has
 * GetOBUpdataBytes run on the dispatcher to merge each product option into a copy of
 * MainWindowViewModel.OptionBytes, then picks a transport from the DfuDevice, IspDevice,
 * ProgDevice, M3101Flag and IsM3101 statics. ReadComOption fills OptionBytes, which later builds
 * start from. Progress goes through productModels.StatusValue, which the write button's paths set
 * to 100 when they end.
 */
using BrivoBex.ViewModels;
using Panuon.UI.Silver;
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BrivoBex
{
  public partial class MainWindow : WindowX
  {
    /// <summary>
    /// Returns an OptionsSize-byte image, or null after logging Error28. chArray marks with '1'
    /// each byte an option wrote, and the word pass at the end uses those marks to fill complement
    /// bytes. Must run on the UI thread because it reads CmbRDP, BORLEV, CmbSWD and the data text
    /// boxes.
    /// </summary>
    private byte[] GetOBUpdataBytes()
    {
      string selectedText;
      byte bitValue;
      // Lives across loop iterations so consecutive Write Protection options at one address keep
      // counting up through the ParametersName_N entries.
      int writeProtectIndex = 0;
      // Set only by the Write Protection case, to spot a change of address between its options.
      CheckBoxOptionModel previousOption = (CheckBoxOptionModel) null;
      // OptionsSize is a hex string, so "0x10" gives a 16-byte image.
      byte[] data = new byte[Convert.ToInt32(MainWindow.productModels.OptionsSize, 16)];
      char[] chArray = new char[Convert.ToInt32(MainWindow.productModels.OptionsSize, 16)];
      // Starting from the bytes last read keeps every bit no option touches at its device value;
      // OptionBytes must then hold at least OptionsSize bytes.
      if (MainWindowViewModel.OptionBytes != null && MainWindowViewModel.OptionBytes.Length != 0)
      {
        for (int index = 0; index < Convert.ToInt32(MainWindow.productModels.OptionsSize, 16); ++index)
        {
          data[index] = MainWindowViewModel.OptionBytes[index];
          chArray[index] = '0';
        }
      }
      else
      {
        for (int index = 0; index < Convert.ToInt32(MainWindow.productModels.OptionsSize, 16); ++index)
        {
          data[index] = (byte) 0;
          chArray[index] = '0';
        }
      }
      try
      {
        if (MainWindowViewModel.productOptionBytes != null && MainWindowViewModel.productOptionBytes.Count > 0)
        {
          foreach (CheckBoxOptionModel option in MainWindowViewModel.productOptionBytes)
          {
            // Judging by use below, [0] is the byte offset into data, [1] the field width in bits
            // and [2] the start bit within that byte.
            int[] optionByteIndex = OptionBytesHandle.GetOptionByteIndex(option.CategoryName, option.Name, MainWindow.productModels.OptionsStartAddress);
            // One unresolved option aborts the whole build, so no partial image is written.
            if (optionByteIndex == null || optionByteIndex.Length < 1)
            {
              MainWindowViewModel.Logger.Error((string) this.FindResource((object) "Error28"));
              return (byte[]) null;
            }
            switch (option.CategoryName)
            {
              case "Read Out Protection":
                if (option.Name == "RPROT")
                {
                  // The selected level text is parsed as hex and replaces the whole byte.
                  selectedText = this.CmbRDP.SelectedItem.ToString();
                  data[optionByteIndex[0]] = Convert.ToByte(selectedText, 16);
                  chArray[optionByteIndex[0]] = '1';
                }
                break;
              case "PCROP Protection":
                if (option.Name == "WPROTSEL")
                {
                  foreach (ValueModel userConfig in MainWindow.productModels.UserConfigList)
                  {
                    if (userConfig.Value == option.Name)
                    {
                      // Takes the checkbox of the first UserConfigList entry named like this
                      // option; with no match the byte is left as read.
                      bitValue = userConfig.CheckedStatus ? (byte) 1 : (byte) 0;
                      // Example: checked with start bit 3 gives 0x08.
                      byte shifted = (byte) ((uint) bitValue << optionByteIndex[2]);
                      // ByteHandle gets the bit position and the current byte, and its result is
                      // then OR-ed with the new bit; an OR alone could set the bit but never clear
                      // it.
                      data[optionByteIndex[0]] = this.ByteHandle(optionByteIndex[2], data[optionByteIndex[0]]);
                      data[optionByteIndex[0]] |= shifted;
                      chArray[optionByteIndex[0]] = '1';
                      break;
                    }
                  }
                }
                break;
              case "BOR Level":
                if (option.Name == "BOR_LEV")
                {
                  selectedText = this.BORLEV.SelectedItem.ToString();
                  byte level = Convert.ToByte(selectedText, 16);
                  // Example: level 0x02 at start bit 2 gives 0x08; the byte cast drops anything
                  // shifted past bit 7.
                  byte shifted = (byte) ((uint) level << optionByteIndex[2]);
                  data[optionByteIndex[0]] = this.ByteHandleWidth(optionByteIndex[2], optionByteIndex[1], data[optionByteIndex[0]]);
                  data[optionByteIndex[0]] |= shifted;
                  chArray[optionByteIndex[0]] = '1';
                }
                break;
              case "User Configuration":
                if (option.ParametersName == "USR_Config")
                {
                  // There is no break, so every matching F003Name entry is applied and the last
                  // one wins.
                  foreach (F003ValueModel f003Config in MainWindow.productModels.UserF003ConfigList)
                  {
                    if (f003Config.F003Name == option.Name)
                    {
                      data[optionByteIndex[0]] = Convert.ToByte(f003Config.F003Value, 16);
                      chArray[optionByteIndex[0]] = '1';
                    }
                  }
                }
                else if (option.ParametersName == "USR_SWD")
                {
                  int swdValue = 0;
                  selectedText = this.CmbSWD.SelectedItem.ToString();
                  // Matches by prefix of the combo text against option.Value; the first hit wins,
                  // and with none swdValue stays 0.
                  foreach (ValueModel swdOption in option.Value)
                  {
                    if (selectedText.StartsWith(swdOption.Value))
                    {
                      swdValue = Convert.ToInt32(swdOption.RealValue, 16);
                      break;
                    }
                  }
                  // Width in bits over 8. Multi-byte fields are stored high byte first: width 16
                  // with value 0x1234 writes 0x12 then 0x34.
                  int byteCount = optionByteIndex[1] / 8;
                  if (byteCount > 1)
                  {
                    for (int index = 0; index < byteCount; ++index)
                    {
                      data[optionByteIndex[0] + index] = (byte) (swdValue >> (byteCount - 1 - index) * 8);
                      chArray[optionByteIndex[0] + index] = '1';
                    }
                  }
                  else
                  {
                    // Widths under 16 bits land here and keep only the low byte of the value.
                    data[optionByteIndex[0]] = (byte) swdValue;
                    chArray[optionByteIndex[0]] = '1';
                  }
                }
                else if (option.ParametersName == "USER_KEY")
                {
                  foreach (F003ValueModel userKeyConfig in MainWindow.productModels.UserKeyConfigList)
                  {
                    if (userKeyConfig.F003Name == option.Name)
                    {
                      // Same high-byte-first split as USR_SWD; every matching key entry is
                      // written, not only the first.
                      int keyValue = Convert.ToInt32(userKeyConfig.F003Value, 16);
                      int byteCount = optionByteIndex[1] / 8;
                      if (byteCount > 1)
                      {
                        for (int index = 0; index < byteCount; ++index)
                        {
                          data[optionByteIndex[0] + index] = (byte) (keyValue >> (byteCount - 1 - index) * 8);
                          chArray[optionByteIndex[0] + index] = '1';
                        }
                      }
                      else
                      {
                        data[optionByteIndex[0]] = (byte) keyValue;
                        chArray[optionByteIndex[0]] = '1';
                      }
                    }
                  }
                }
                else
                {
                  // Only the first UserConfigList entry whose Value equals the option name is
                  // used, because of the break after it.
                  foreach (ValueModel userConfig in MainWindow.productModels.UserConfigList)
                  {
                    if (userConfig.Value != option.Name)
                      continue;
                    // For this M3101 device type the entry becomes a whole multi-byte word, not a
                    // single bit.
                    if (MainWindowViewModel.M3101Flag && MainWindowViewModel.IsM3101 && MainWindowViewModel.deviceType == 0)
                    {
                      // Same number as 0x55667788; a checked box keeps it. Unchecked takes the
                      // first ';'-separated RealValue token that is neither that string nor empty,
                      // so "0x55667788;0x11223344" gives 0x11223344, and with no such token the
                      // default stays.
                      int configValue = 1432778632;
                      if (!userConfig.CheckedStatus)
                      {
                        string[] strArray = userConfig.RealValue.Split(';');
                        foreach (string s in strArray)
                        {
                          if (s != "0x55667788" && s != "")
                          {
                            configValue = Convert.ToInt32(s, 16);
                            break;
                          }
                        }
                      }
                      int byteCount = optionByteIndex[1] / 8;
                      if (byteCount > 1)
                      {
                        for (int index = 0; index < byteCount; ++index)
                        {
                          data[optionByteIndex[0] + index] = (byte) (configValue >> (byteCount - 1 - index) * 8);
                          chArray[optionByteIndex[0] + index] = '1';
                        }
                      }
                      else
                      {
                        data[optionByteIndex[0]] = (byte) configValue;
                        chArray[optionByteIndex[0]] = '1';
                      }
                    }
                    else
                    {
                      // Other families store the checkbox as one bit, handled as in WPROTSEL.
                      bitValue = userConfig.CheckedStatus ? (byte) 1 : (byte) 0;
                      byte shifted = (byte) ((uint) bitValue << optionByteIndex[2]);
                      data[optionByteIndex[0]] = this.ByteHandle(optionByteIndex[2], data[optionByteIndex[0]]);
                      data[optionByteIndex[0]] |= shifted;
                      chArray[optionByteIndex[0]] = '1';
                    }
                    break;
                  }
                }
                break;
              case "Write Protection":
                // Packs consecutive checkbox bits starting at the option's start bit, moving to
                // the next byte whenever a byte fills.
                int bitOffset = 0;
                int byteOffset = 0;
                int bitCount = 0;
                int startBit = optionByteIndex[2];
                // Numbering restarts on the first option, on a new address or when BitConfig is
                // set; otherwise it continues from the previous option's last index.
                if (previousOption == null || previousOption.Address != option.Address || option.BitConfig != "")
                  writeProtectIndex = 0;
                foreach (ValueModel writeProtect in MainWindow.productModels.WriteProtectList)
                {
                  // The list is scanned once, so entry N+1 is only found if it comes after entry N
                  // in WriteProtectList.
                  if (writeProtect.Value == option.ParametersName + "_" + writeProtectIndex.ToString())
                  {
                    bitValue = writeProtect.CheckedStatus ? (byte) 1 : (byte) 0;
                    byte shifted = (byte) ((uint) bitValue << startBit + bitOffset);
                    data[optionByteIndex[0] + byteOffset] = this.ByteHandle(startBit + bitOffset, data[optionByteIndex[0] + byteOffset]);
                    data[optionByteIndex[0] + byteOffset] |= shifted;
                    chArray[optionByteIndex[0] + byteOffset] = '1';
                    ++bitOffset;
                    ++bitCount;
                    ++writeProtectIndex;
                    // Example: start bit 6 fills bits 6 and 7 of the first byte, then continues at
                    // bit 0 of the next.
                    if ((startBit + bitOffset) % 8 == 0)
                    {
                      ++byteOffset;
                      bitOffset = 0;
                      startBit = 0;
                    }
                    // Stops after optionByteIndex[1] bits, even if later matching entries exist.
                    if (bitCount >= optionByteIndex[1])
                      break;
                  }
                }
                previousOption = option;
                break;
              case "User Data":
                if (option.Name == "Data0")
                {
                  // Text that is not a hex byte throws here and the catch below turns the whole
                  // result into null.
                  data[optionByteIndex[0]] = Convert.ToByte(this.TxtData0.Text, 16);
                  chArray[optionByteIndex[0]] = '1';
                }
                else if (option.Name == "Data1")
                {
                  data[optionByteIndex[0]] = Convert.ToByte(this.TxtData1.Text, 16);
                  chArray[optionByteIndex[0]] = '1';
                }
                break;
            }
          }
        }
        // Fills complement bytes for each 4-byte word, except when both M3101 flags are set.
        if (!MainWindowViewModel.M3101Flag || !MainWindowViewModel.IsM3101)
        {
          int wordCount;
          if (MainWindow.productModels.DeviceID == "0x0006")
          {
            // This device always gets 5 words, 20 bytes, so its OptionsSize must be at least 20.
            wordCount = 5;
          }
          else
          {
            // Trailing bytes past a multiple of 4 are not processed.
            wordCount = Convert.ToInt32(MainWindow.productModels.OptionsSize, 16) / 4;
          }
          for (int word = 0; word < wordCount; ++word)
          {
            bool flag = false;
            int index = 0;
            while (index < 4)
            {
              // A fully marked word is left as written.
              if (chArray[index + word * 4] == '1' && chArray[index + 1 + word * 4] == '1' && chArray[index + 2 + word * 4] == '1' && chArray[index + 3 + word * 4] == '1')
              {
                index = 4;
                flag = true;
              }
              else if (chArray[index + word * 4] == '1' && chArray[index + 1 + word * 4] == '1')
              {
                // First two marked: bytes 2 and 3 become 0xFF minus bytes 0 and 1, so 0xAA,0x55
                // gives 0x55,0xAA.
                data[index + 2 + word * 4] = (byte) (byte.MaxValue - data[index + word * 4]);
                data[index + 3 + word * 4] = (byte) (byte.MaxValue - data[index + 1 + word * 4]);
                index = 4;
                flag = true;
              }
              else if (chArray[index + word * 4] == '1' && chArray[index + 1 + word * 4] == '0')
              {
                // A marked byte with an unmarked neighbour gets its complement there: 0xA5 puts
                // 0x5A in the next byte, then scanning skips both.
                data[index + 1 + word * 4] = (byte) (byte.MaxValue - data[index + word * 4]);
                index += 2;
                flag = true;
              }
              else
                ++index;
            }
            // A word with nothing marked copies the word before it; since words run in order, a
            // run of such words repeats the last marked one. Word 0 keeps its read bytes.
            if (!flag && word != 0)
            {
              for (int copyIndex = 0; copyIndex < 4; ++copyIndex)
                data[copyIndex + word * 4] = data[copyIndex + word * 4 - 4];
            }
          }
        }
      }
      catch
      {
        // Any failure while building, such as a bad hex entry or an index outside the array, lands
        // here.
        MainWindowViewModel.Logger.Error((string) this.FindResource((object) "Error28"));
        data = (byte[]) null;
      }
      return data;
    }

    /// <summary>
    /// Writes the image in packets of at most IspDataLength bytes, closing and reconnecting after
    /// each packet, and stops with false at the first failed write or reconnect.
    /// </summary>
    private bool Isp_WriteF002_Options(byte[] bytesData)
    {
      int isp_AllowedLength = MainWindowViewModel.IspDataLength;
      int totalLength = bytesData.Length;
      int address = Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16);
      // Progress starts at 5 and each packet adds one step of the remaining 95.
      MainWindow.productModels.StatusValue = 5f;
      if (bytesData != null && bytesData.Length != 0)
      {
        // A short image becomes one packet of its own length.
        if (totalLength < isp_AllowedLength)
          isp_AllowedLength = totalLength;
        // Ceiling division: 20 bytes with 8-byte packets gives 2 full packets plus one of 4, so 3.
        int packetCount = totalLength / isp_AllowedLength;
        if (totalLength % isp_AllowedLength != 0)
          ++packetCount;
        float step = ControlUtils.PercentCount(packetCount, 95f);
        for (int index = 0; index < packetCount; ++index)
        {
          byte[] bytes;
          // Only the last packet can be short, holding the remainder bytes.
          if (index == packetCount - 1 && totalLength % isp_AllowedLength != 0)
          {
            bytes = new byte[totalLength % isp_AllowedLength];
            for (int offset = 0; offset < bytes.Length; ++offset)
              bytes[offset] = bytesData[index * isp_AllowedLength + offset];
          }
          else
          {
            bytes = new byte[isp_AllowedLength];
            for (int offset = 0; offset < isp_AllowedLength; ++offset)
              bytes[offset] = bytesData[index * isp_AllowedLength + offset];
          }
          // The address goes as hex text without a prefix, for example "1FFFF800".
          if (!MainWindowViewModel.deviceCom.Isp_Write(address.ToString("X"), bytes, bytes.Length, 0))
            return false;
          bool res = false;
          ((DispatcherObject) this).Dispatcher.Invoke((Action) (() =>
          {
            ComClass.Isp_CloseDev();
            Thread.Sleep(1000);
            res = this.IspReConnect_F002();
          }));
          if (!res)
            return false;
          // The next packet starts right after this one.
          address += isp_AllowedLength;
          MainWindow.productModels.StatusValue += step;
        }
      }
      else
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Refuses to write when the connected DFU or non-M ISP device reports read protection;
    /// everything else runs on a new thread and reaches the controls through Dispatcher.Invoke.
    /// </summary>
    private void BtnUpdateOption_Click(object sender, RoutedEventArgs e)
    {
      MainWindow.productModels.StatusValue = 0.0f;
      // Captured by the lambdas below; the built image replaces it inside the thread.
      byte[] data = new byte[0];
      if (MainWindowViewModel.DfuDevice != null)
      {
        if (UsbClass.dfuReadProtect)
        {
          MainWindowViewModel.Logger.Error((string) this.FindResource((object) "Warn2"));
          MainWindow.productModels.StatusValue = 100f;
          return;
        }
      }
      else if (MainWindowViewModel.IspDevice && !MainWindowViewModel.M3101Flag && ComClass.Isp_GetProtcetStatus())
      {
        // Warn2 is logged and progress is closed at 100 without starting the thread.
        MainWindowViewModel.Logger.Error((string) this.FindResource((object) "Warn2"));
        MainWindow.productModels.StatusValue = 100f;
        return;
      }
      new Thread((ThreadStart) (() =>
      {
        if (MainWindowViewModel.ProgDevice)
        {
          // The programmer path hands the write to WriteConfig_Click only when W_Option is set;
          // otherwise it just ends progress.
          if (ProgClass.W_Option)
            ((DispatcherObject) this).Dispatcher.Invoke((Action) (() => this.WriteConfig_Click((object) this, (RoutedEventArgs) null)));
          MainWindow.productModels.StatusValue = 100f;
        }
        else
        {
          ((DispatcherObject) this).Dispatcher.Invoke((Action) (() => data = this.GetOBUpdataBytes()));
          // A null image was already logged by GetOBUpdataBytes.
          if (data == null || data.Length == 0)
          {
            MainWindow.productModels.StatusValue = 100f;
          }
          else
          {
            // The RPROT position is needed for the DFU comparison below; M-family links may go on
            // without it.
            int[] optionByteIndex = OptionBytesHandle.GetOptionByteIndex("Read Out Protection", "RPROT", MainWindow.productModels.OptionsStartAddress);
            if ((optionByteIndex == null || optionByteIndex.Length < 1) && !MainWindowViewModel.M3101Flag)
            {
              MainWindowViewModel.Logger.Error((string) this.FindResource((object) "Error28"));
              MainWindow.productModels.StatusValue = 100f;
            }
            else
            {
              bool isDfu = false;
              bool success = false;
              if (MainWindowViewModel.DfuDevice != null)
              {
                isDfu = true;
                int protectTemp = 0;
                ((DispatcherObject) this).Dispatcher.Invoke((Action) (() => protectTemp = Convert.ToInt32(this.CmbRDP.SelectedItem.ToString(), 16)));
                // Passes true as the second argument only when the chosen level differs from the
                // byte last read from the device.
                if (protectTemp != (int) MainWindowViewModel.OptionBytes[optionByteIndex[0]])
                  success = MainWindowViewModel.deviceUsb.Dfu_WriteOptions(data, true, isDfu);
                else
                  success = MainWindowViewModel.deviceUsb.Dfu_WriteOptions(data, false, isDfu);
              }
              else if (MainWindowViewModel.IspDevice)
              {
                // This device ID uses the packet-by-packet write with reconnects.
                if (MainWindow.productModels.DeviceID == "0x0006")
                {
                  success = this.Isp_WriteF002_Options(data);
                }
                else if (MainWindowViewModel.M3101Flag)
                {
                  // Start address high byte first: 0x1FFFF800 gives 1F FF F8 00.
                  byte[] buffer = new byte[4];
                  int startAddress = Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16);
                  buffer[0] = (byte) (startAddress >> 24);
                  buffer[1] = (byte) (startAddress >> 16);
                  buffer[2] = (byte) (startAddress >> 8);
                  buffer[3] = (byte) startAddress;
                  byte[] optionData;
                  if (MainWindowViewModel.IsM3101)
                  {
                    optionData = this.M3101_OBytes(data);
                  }
                  else
                  {
                    // The same array as data, so the ComPid 4 change also alters data; the image
                    // needs at least 8 bytes here.
                    optionData = data;
                    if (MainWindowViewModel.ComPid == 4)
                    {
                      optionData[4] = byte.MaxValue;
                      optionData[5] = byte.MaxValue;
                      optionData[6] = byte.MaxValue;
                      optionData[7] = byte.MaxValue;
                    }
                  }
                  // OptionsSize must fit in a byte, at most 0xFF, or Convert.ToByte throws.
                  success = ComClass.IspWriteOptionBytes_M(optionData, buffer, Convert.ToByte(MainWindow.productModels.OptionsSize, 16));
                }
                else
                  success = MainWindowViewModel.deviceCom.Isp_Write(MainWindow.productModels.OptionsStartAddress, data, Convert.ToInt32(MainWindow.productModels.OptionsSize, 16), (byte) 0);
              }
              if (success)
              {
                // After a DFU write the device is disconnected and the user gets the Info0
                // warning.
                if (isDfu)
                {
                  MainWindowViewModel.Logger.Warn((string) this.FindResource((object) "Info0"));
                  this.DisConnectDfuDevice();
                  MainWindow.productModels.StatusValue = 100f;
                }
                else
                {
                  MainWindowViewModel.Logger.Info((string) this.FindResource((object) "Info14"));
                  if (MainWindowViewModel.IspDevice)
                  {
                    if (MainWindowViewModel.M3101Flag)
                      MainWindowViewModel.Logger.Warn((string) this.FindResource((object) "Info37"));
                    ((DispatcherObject) this).Dispatcher.Invoke((Action) (() =>
                    {
                      ComClass.Isp_CloseDev();
                      Thread.Sleep(1000);
                      this.IspReConnect();
                    }));
                  }
                  MainWindow.productModels.StatusValue = 100f;
                }
              }
              else
              {
                // Any transport returning false ends here with Error29.
                MainWindowViewModel.Logger.Error((string) this.FindResource((object) "Error29"));
                MainWindow.productModels.StatusValue = 100f;
              }
            }
          }
        }
      })).Start();
    }

    /// <summary>
    /// Finds the first DFU device whose Content equals the selected item's text and passes it to
    /// SetUSBContentSelect; nothing happens with no devices or no selection.
    /// </summary>
    private void UsbSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (MainWindowViewModel.deviceUsb.DfuDevices == null || MainWindowViewModel.deviceUsb.DfuDevices.Count < 1)
        return;
      ComboBoxItem selectedItem = (ComboBoxItem) this.UsbSelect.SelectedItem;
      if (selectedItem == null)
        return;
      foreach (DfuDevice dfuDevice in MainWindowViewModel.deviceUsb.DfuDevices)
      {
        if (dfuDevice.Content == selectedItem.Content.ToString())
        {
          this.SetUSBContentSelect(dfuDevice);
          break;
        }
      }
    }

    private void RemoveDfuReadProtect()
    {
      // ReadProtectHandle codes 1, 2 and 3 map to Info0 plus disconnect, Info1 and Error0; any
      // other code is ignored.
      switch (MainWindowViewModel.deviceUsb.ReadProtectHandle())
      {
        case 1:
          MainWindowViewModel.Logger.Warn((string) this.FindResource((object) "Info0"));
          this.DisConnectDfuDevice();
          break;
        case 2:
          MainWindowViewModel.Logger.Info((string) this.FindResource((object) "Info1"));
          break;
        case 3:
          MainWindowViewModel.Logger.Error((string) this.FindResource((object) "Error0"));
          break;
      }
    }

    /// <summary>
    /// An M-link device with IsM3101 set takes neither removal call and gets no message.
    /// </summary>
    private void BtnCancelProtect_Click(object sender, RoutedEventArgs e)
    {
      if (MainWindowViewModel.DfuDevice != null)
        this.RemoveDfuReadProtect();
      else if (MainWindowViewModel.IspDevice)
      {
        if (!MainWindowViewModel.M3101Flag)
          this.RemoveIspReadProtection();
        else if (!MainWindowViewModel.IsM3101)
          this.RemoveIsp_M_ReadProtection();
      }
      else
        MainWindowViewModel.Logger.Warn((string) this.FindResource((object) "Warn13"));
    }

    private void ComRefreshBtn_Click(object sender, RoutedEventArgs e)
    {
      // Recreates ComClass and lists the ports on each click, but registers the native callback
      // and UpdateEvent only once, guarded by the static ComClassFlag.
      try
      {
        if (MainWindowViewModel.IspDevice)
        {
          ComClass.Isp_CloseDev();
          MainWindowViewModel.IspDevice = false;
        }
        MainWindowViewModel.deviceCom = new ComClass();
        this.AddIspDeviceToCmb();
        if (ComClass.ComClassFlag)
          return;
        // Keeping the delegate in a field keeps it alive while native code holds the function
        // pointer made from it.
        this.IspProgressValueHandler = new MainWindow.CppCallBack(this.IspProgressValueChanged);
        ComClass.GetProgressValueCallBack(Marshal.GetFunctionPointerForDelegate<MainWindow.CppCallBack>(this.IspProgressValueHandler));
        ComClass.UpdateEvent += new ComClass.Handle(UpdateEventHandle);
        ComClass.ComClassFlag = true;
      }
      catch (Exception ex)
      {
        MainWindowViewModel.Logger.Error(ex.Message.ToString());
      }
    }

    /// <summary>
    /// Lists the current serial port names and selects the first; with no ports the combo stays
    /// empty with no selection.
    /// </summary>
    private void AddIspDeviceToCmb()
    {
      this.ComSelect.Items.Clear();
      string[] portNames = SerialPort.GetPortNames();
      if (portNames.Length == 0)
        return;
      foreach (string str in portNames)
      {
        ComboBoxItem newChild = new ComboBoxItem()
        {
          Content = (object) str
        };
        this.ComSelect.Items.Add((object) newChild);
      }
      this.ComSelect.SelectedIndex = 0;
    }

    /// <summary>
    /// On success the link is closed, Info1 logged and the protected state cleared before
    /// reconnecting; the one-second sleep runs on the caller's thread.
    /// </summary>
    private void RemoveIspReadProtection()
    {
      if (ComClass.Isp_RemoveReadProtection())
      {
        ComClass.Isp_CloseDev();
        MainWindowViewModel.Logger.Info((string) this.FindResource((object) "Info1"));
        Thread.Sleep(1000);
        UnProtectEventHandle();
        this.IspReConnect();
      }
      else
        MainWindowViewModel.Logger.Error((string) this.FindResource((object) "Error0"));
    }

    private void RemoveIsp_M_ReadProtection()
    {
      // Start address is packed high byte first, as in the M-family write path.
      byte[] data = new byte[4];
      int startAddress = Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16);
      data[0] = (byte) (startAddress >> 24);
      data[1] = (byte) (startAddress >> 16);
      data[2] = (byte) (startAddress >> 8);
      data[3] = (byte) startAddress;
      // OptionsSize must fit in a byte here as well.
      if (ComClass.IspRemoveReadProtection_M(data, Convert.ToByte(MainWindow.productModels.OptionsSize, 16), (byte) 0xA5, (byte) 0))
      {
        ComClass.Isp_CloseDev();
        MainWindowViewModel.Logger.Info((string) this.FindResource((object) "Info1"));
        Thread.Sleep(1000);
        UnProtectEventHandle();
        this.IspReConnect();
      }
      else
        MainWindowViewModel.Logger.Error((string) this.FindResource((object) "Error0"));
    }

    /// <summary>
    /// Reads OptionsSize bytes into a fresh OptionBytes and passes them to SetOptionBytes; on an
    /// empty read it logs, disconnects and returns false.
    /// </summary>
    private bool ReadComOption()
    {
      // Starts at 0xFF and is set by the read call; only levels 1 and 2 add a message.
      int obReadLevel = 0xFF;
      byte[] sourceArray = MainWindowViewModel.deviceCom.Isp_ReadOptionWord(MainWindow.productModels.OptionsStartAddress, MainWindow.productModels.OptionsSize, ref obReadLevel);
      if (sourceArray == null || sourceArray.Length == 0)
      {
        if (MainWindowViewModel.M3101Flag && !MainWindowViewModel.IsM3101)
        {
          switch (obReadLevel)
          {
            case 1:
              MainWindowViewModel.Logger.Error((string) this.FindResource((object) "Error67"));
              break;
            case 2:
              MainWindowViewModel.Logger.Error((string) this.FindResource((object) "Error68"));
              break;
          }
        }
        MainWindowViewModel.Logger.Error((string) this.FindResource((object) "Error28"));
        this.DisConnectDfuDevice();
        return false;
      }
      MainWindowViewModel.OptionBytes = new byte[Convert.ToInt32(MainWindow.productModels.OptionsSize, 16)];
      // Copies exactly OptionsSize bytes, so the returned array must be at least that long.
      Array.Copy((Array) sourceArray, 0, (Array) MainWindowViewModel.OptionBytes, 0, Convert.ToInt32(MainWindow.productModels.OptionsSize, 16));
      this.SetOptionBytes();
      return true;
    }

    /// <summary>
    /// Reopens the selected port with the chosen baud and timeout. Returns true when Isp_Open gives
    /// 0 and the device is unprotected, or gives a code outside 0 to 4; otherwise false.
    /// </summary>
    private bool IspReConnect_F002()
    {
      ComboBoxItem selectedItem = (ComboBoxItem) this.ComSelect.SelectedItem;
      bool flag;
      if (selectedItem == null)
      {
        flag = false;
      }
      else
      {
        if (this.BaudrateSelect.SelectedItem != null)
        {
          try
          {
            // Only checks that the timeout text parses as hex; Isp_Open still gets the raw text.
            int timeout = Convert.ToInt32(this.TimeOutCom.Text, 16);
          }
          catch
          {
            MainWindowViewModel.Logger.Error((string) this.FindResource((object) "Error30"));
            return false;
          }
          // Set before opening and cleared again only on result 1.
          MainWindowViewModel.IspDeviceFlag = true;
          switch (MainWindowViewModel.deviceCom.Isp_Open(selectedItem.Content.ToString(), ((ComboBoxItem) this.BaudrateSelect.SelectedItem).Content.ToString(), this.TimeOutCom.Text))
          {
            case 0:
              MainWindowViewModel.IspDevice = true;
              // A device found protected after reconnecting offers removal, yet false is returned
              // either way, so a packet loop stops here.
              if (ComClass.Isp_GetProtcetStatus())
              {
                this.ProtectEventHandle();
                if (MessageBoxResult.Yes == MessageBox.Show(this.FindResource((object) "Warn0").ToString(), this.FindResource((object) "Warn1").ToString(), MessageBoxButton.YesNo))
                  this.RemoveIspReadProtection();
                else
                  MainWindowViewModel.Logger.Warn((string) this.FindResource((object) "Warn2"));
                return false;
              }
              break;
            case 1:
              MainWindowViewModel.Logger.Error((string) this.FindResource((object) "Error32"));
              MainWindowViewModel.IspDeviceFlag = false;
              ComClass.Isp_CloseDev();
              this.DisConnectDfuDevice();
              return false;
            case 2:
            case 3:
            case 4:
              MainWindowViewModel.Logger.Error((string) this.FindResource((object) "Error31"));
              ComClass.Isp_CloseDev();
              this.DisConnectDfuDevice();
              return false;
          }
          return true;
        }
        // A selected port with no baud rate selected fails with Warn8.
        MainWindowViewModel.Logger.Warn((string) this.FindResource((object) "Warn8"));
        flag = false;
      }
      return flag;
    }
  }
}
