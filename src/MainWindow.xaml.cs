/*
 * Reads and writes a DS1996 device's memory through the external TmDrvApp.exe tool, wrapped by
 * USBReader, and decodes the dumps it reads. AnalyzeFile parses a dump in three parts: a
 * CRC-checked header at 0x0100, a ring buffer of event records from 0x0120 that it shows in
 * listBox1 oldest first, and key records from 0x1200 that it shows in dataGridLockBase. The export
 * writes these results to a text file whose key section ExtractKeysList can read back.
 * PrepareProgrammingFile turns those keys into a 1632-byte image, which the programming handlers
 * write at 0x1840, read back, compare and retry. SetStatus and ThreadSafeAddLogLine pass status
 * and log text to the UI through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Threading;
using System.Windows.Input;

using System.IO;

// Для открытия диалога выбора файла
// Для открытия файла в нужном приложении (например, текстовый)
using System.Diagnostics;
using Microsoft.Win32;


namespace ReadEventLog1996
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Holds one decoded record: a log event from ParseBinaryEntry or a lock-base key from
		/// ParseKeyIDAndGroup. The same type feeds both listBox1, through Line, and the key grid.
		/// </summary>
		public class EventLogEntry
		{
			/// <summary>
			/// Scale applied to WDTTime in Line to show an approximate minute count; for WDTTime
			/// 100 the shown value is (int)(100 * 1.0922666...) = 109.
			/// </summary>
			public const double WDTMinuteFactor = 1.0922666666666667;

			/// <summary>
			/// Raw 16-bit big-endian counter from bytes 6 and 7 of an event record; it is set to
			/// zero when the record fails its CRC check.
			/// </summary>
			public int WDTTime;

			/// <summary>
			/// The upper nibble of byte 8 for events (0..15), or all of byte 6 for key records. A
			/// failed CRC sets it to 0, which KeyGroupString shows as unknown.
			/// </summary>
			public int KeyGroup;
			/// <summary>
			/// Lower nibble of byte 8 of an event record, so it is 0..15 after a successful parse.
			/// </summary>
			public int EventCode;
			public byte[] BinaryEntry;
			/// <summary>
			/// Sequence number that the analyzer assigns after parsing; it is not read from the
			/// record, and it is the first number in Line.
			/// </summary>
			public uint GlobalEventNumber;

			/// <summary>
			/// Builds the list text: the global number padded to four digits, the scaled time, then
			/// the event, group and key ID. For example, GlobalEventNumber 7 gives "[0007]".
			/// </summary>
			public string Line
			{
				get
				{
					return String.Format("[{4:D04}] @ ~{0} min:  Событие: {1}.   {2}: {3}", (int)(WDTTime * WDTMinuteFactor), EventCodeString, KeyGroupString, KeyID, GlobalEventNumber);
				}
			}

			private string _KeyID;
			public string KeyID
			{
				get
				{
					return _KeyID;
				}
				set
				{
					_KeyID = value;
				}
			}

			
			
			
			/// <summary>
			/// Maps 1..5 to group names. Any other value, including the 0 left by a failed CRC,
			/// falls into the default case, which shows the number in brackets.
			/// </summary>
			public string KeyGroupString
			{
				get
				{
					switch (KeyGroup)
					{
						case 1: return "Гостевой Ключ";
						case 2: return "Хозяйский Ключ";
						case 3: return "Мастер Ключ";
						case 4: return "Информационный Ключ";
						case 5: return "Стёртый Ключ";
						default: return String.Format("Неизвестный Ключ ({0})", KeyGroup);
					}
				}
			}

			/// <summary>
			/// Maps codes 1..10 to text. The 0 left by a failed CRC and the values 11..15 allowed
			/// by the nibble range fall into the default case.
			/// </summary>
			public string EventCodeString
			{
				get
				{
					switch (EventCode)
					{
						case 1: return "Замок Открыт";
						case 2: return "Включен Режим Программирования";
						case 3: return "Ключ запрограммирован";
						case 4: return "Включен Режим Стирания";
						case 5: return "Включен Режим Инициализации Ключей";
						case 6: return "Ключ стёрт из памяти замка";
						case 7: return "Ключ проинициализирован";
						case 8: return "Группа ключей стёрта";
						case 9: return "Начато программирование через DS1996";
						case 10: return "Начата инициализация ключа";
						default: return String.Format("Неизвестный код события ({0})", EventCode);
					}
				}
			}

			/// <summary>
			/// Parses an event record with the CRC check on, so the buffer needs 10 bytes; the
			/// two-argument overload describes the layout.
			/// </summary>
			internal void ParseBinaryEntry(byte[] be)
			{
				ParseBinaryEntry(be, true);
			}


			/// <summary>
			/// Decodes one event record. Bytes 0..5 are the key ID, printed from byte 5 down to
			/// byte 0. Bytes 6..7 are the big-endian time. Byte 8 packs the group (high nibble) and
			/// event code (low nibble). Byte 9 holds the CRC of bytes 0..8 and is read only when
			/// checkCRC is true, so with checkCRC false a 9-byte buffer is enough.
			/// </summary>
			internal void ParseBinaryEntry(byte[] be, bool checkCRC)
			{
				if (checkCRC)
				{
					// On a mismatch the fields are reset so the entry still renders: the error
					// text replaces the key ID, and the group and event names show as unknown.
					byte crc = MainWindow.EventLogEntry.calcCRC(be, 9);
					if (crc != be[9])
					{
						KeyID = "Неправильная контролья сумма! BAD CRC";
						WDTTime = 0;
						KeyGroup = 0;
						EventCode = 0;
						return;
					}
				}

				KeyID = "( ";
				// Walks the ID bytes in reverse, so bytes 01 02 03 04 05 06 at indexes 0..5 print
				// as "( 06 05 04 03 02 01 )"; KeyIDAndKeyGroup.FromLine undoes this order.
				for (int i = 5; i >= 0; i--)
				{
					KeyID += String.Format("{0:X02} ", be[i]);
				}
				KeyID += ")";

				// Big-endian: be[6]=0x01 and be[7]=0x2C give 300.
				WDTTime = (be[6] << 8) | be [7];

				// For be[8]=0x21 this gives KeyGroup 2 and, on the next line, EventCode 1.
				KeyGroup = (be[8] & 0xF0) >> 4;
				EventCode = be[8] & 0x0F;
			}

			/// <summary>
			/// Decodes one lock-base key record. The last byte is the CRC of all the bytes before
			/// it, bytes 0..5 are the key ID in the same reversed print order as events, and byte 6
			/// is the group. The buffer length minus one must fit in a byte for the CRC call.
			/// </summary>
			internal void ParseKeyIDAndGroup(byte[] be)
			{
				byte crc = MainWindow.EventLogEntry.calcCRC(be, (byte)(be.Length - 1));
				if (crc != be[be.Length - 1])
				{
					KeyID = "Неправильная контролья сумма! BAD CRC";
					KeyGroup = 0;
					return;
				}

				KeyID = "( ";
				for (int i = 5; i >= 0; i--)
				{
					KeyID += String.Format("{0:X02} ", be[i]);
				}
				KeyID += ")";

				KeyGroup = be[6];
			}


			/// <summary>
			/// Computes an 8-bit CRC over buf[0..size-1], starting from 0 and taking bits least
			/// significant first. Each feedback step (xor with 0x18, shift right, set bit 7) equals
			/// a right shift followed by xor with 0x8C, the reflected form of x^8+x^5+x^4+1. A
			/// record is valid when this CRC over all but its last byte equals that last byte.
			/// Because size is a byte, at most 255 bytes are covered.
			/// </summary>
			public static byte calcCRC(byte[] buf, byte size)
			{
				byte crc = 0;
				byte bit_counter = 0;
				byte b = 0;
				byte feedback_bit = 0;
				byte data = 0x00;
				byte feedback_msb = 0;
				

				b = 0;
				while (b < size)
				{
					data = buf[b];

					bit_counter = 0;
					while (bit_counter < 8)
					{
						// Only bit 0 of data xor crc is tested below; the upper bits do not
						// matter.
						feedback_bit = data;
						feedback_bit ^= crc;

						if ((feedback_bit & 0x01) == 0x01)
						{
							// If the bit in index '7' is a '1', then we set the 0x80
							// in preparation to right shift.
							feedback_msb = 0x80;

							// If the LSB of the Feedback had a '1', then we apply
							// the CRC-8 key of: 0001 1000 = (use 0x18, but start with the 
							// left most 'dropped off bit' of 0x10)
							//
							// We get away with tossing the leftmost 'dropped off bit' away because
							// 8 shifts later, the bit does not reach index 7.
							//
							// So, the CRC-8 key applied is really only an 0x18
							crc ^= 0x18;
						}
						else
						{
							// Nothing to xor with, just shift to the right.
							feedback_msb = 0x00;
						}

						// Shift the CRC to the right one to prepare for the next bit.
						crc >>= 1;

						// Set MSB of CRC '7' to the feedback bit.
						crc |= feedback_msb;

						// Get next bit of input data.
						if ((data & 0x01) == 0x01)
						{
							// Rotating instead of shifting returns data to its original value
							// after 8 steps. Only bit 0 is read on each step, so the result is the
							// same as with a plain shift.
							data >>= 1;
							data |= 0x80;
						}
						else
							data >>= 1;
						bit_counter++;
					} // while 8 bit loop 
					b++;
				}
				// return the crc value.
				return crc;
			}
		}

		/// <summary>
		/// One key parsed from an exported text line, with its 8-byte record ready for the
		/// programming image.
		/// </summary>
		public class KeyIDAndKeyGroup
		{
			private string _KeyIDString;
			public string KeyIDString
			{
				get { return _KeyIDString; }
				set { _KeyIDString = value; }
			}

			private string _KeyGroupString;
			public string KeyGroupString
			{
				get { return _KeyGroupString; }
				set { _KeyGroupString = value; }
			}


			/// <summary>
			/// The layout matches what ParseKeyIDAndGroup reads: bytes 0..5 are the ID, byte 6 the
			/// group, and byte 7 the CRC of bytes 0..6.
			/// </summary>
			public byte[] buffer = new byte[8];

			/// <summary>
			/// Parses a line in the export format, three quoted fields joined by ",". On any
			/// failure it shows a message and returns null, so callers only need a null check. For
			/// "( 06 05 04 03 02 01 )","Гостевой Ключ","1" the ID string becomes "06 05 04 03 02
			/// 01", buffer[0..5] becomes 01 02 03 04 05 06, buffer[6] is 1, and buffer[7] is the
			/// CRC.
			/// </summary>
			public static KeyIDAndKeyGroup FromLine(string line)
			{
				string[] arr = line.Split(new string[] { "\",\"" }, StringSplitOptions.None);

				try
				{

					KeyIDAndKeyGroup kk = new KeyIDAndKeyGroup();

					// Trimming quotes and brackets from the ends, then spaces, leaves the
					// space-separated hex bytes. The middle field, the group name, is not used.
					kk.KeyIDString = arr[0].Trim(new char[] { '"', '(', ')' }).Trim();
					kk.KeyGroupString = arr[2].Trim(new char[] { '"' }).Trim();

					// Fewer than six entries, or an entry that is not hex (such as an exported
					// bad-CRC text), throws and ends in the catch block.
					string[] bytesStr = kk.KeyIDString.Split(new char[] { ' ' });
					for (int i = 0; i < 6; i++)
					{
						kk.buffer[5 - i] = Convert.ToByte(bytesStr[i], 16);
					}


					// The group is parsed as decimal; values above 4 are rejected, so only 0..4
					// pass.
					kk.buffer[6] = Convert.ToByte(kk.KeyGroupString, 10);
					if (kk.buffer[6] > 4)
					{
						MessageBox.Show(String.Format("Неправильный номер группы в текстовом файле!!!\r\n{0}", line));
						return null;
					}

					// The CRC covers bytes 0..6, so ParseKeyIDAndGroup accepts this record when it
					// is read back from the device.
					kk.buffer[7] = EventLogEntry.calcCRC(kk.buffer, 7);


					return kk;
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
					return null;
				}
			}

		}



		/// <summary>
		/// Device address of the programming image; 0x1840 is 6208, the offset quoted in the manual
		/// write command.
		/// </summary>
		public const int ProgrSect_TechPage_Offset = 0x1840;
		/// <summary>
		/// Lies 32 bytes after the header start, where PrepareProgrammingFile places the first key
		/// record.
		/// </summary>
		public const int ProgrSect_FirstKey_Offset = 0x1860;



		/// <summary>
		/// Restores the last hex path from the application settings.
		/// </summary>
		public MainWindow()
		{
			InitializeComponent();
			txHexFilePath.Text = Properties.Settings.Default.HexFilePath;
		}

		/// <summary>
		/// Marking the preview event handled stops the TextBox's built-in drag handling, which
		/// otherwise refuses file drops, so DragEnter and Drop receive the file.
		/// </summary>
		private void txHexFilePath_PreviewDragOver(object sender, DragEventArgs e)
		{
			e.Handled = true;
		}

		private void txHexFilePath_DragEnter(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
				e.Effects = DragDropEffects.Copy;
			else
				e.Effects = DragDropEffects.None;
			e.Handled = true;
		}

		/// <summary>
		/// Takes only the first dropped file, and only if it has a .hex extension in any letter
		/// case; any other drop leaves the path unchanged.
		/// </summary>
		private void txHexFilePath_Drop(object sender, DragEventArgs e)
		{
			var data = (string[])e.Data.GetData(DataFormats.FileDrop, false);
			if (data != null && data.Length > 0)
			{
				string droppedFile = data[0];

				if (droppedFile.EndsWith(".hex", StringComparison.OrdinalIgnoreCase))
				{
					txHexFilePath.Text = droppedFile;
				}				
			}

			e.Handled = true;
		}

		/// <summary>
		/// Parses a dump in the older layout, format byte 1. The header has no CRC check, events
		/// are 9-byte records without a CRC, and keys are 7-byte records at 0x12C0. The remaining
		/// steps match AnalyzeFile.
		/// </summary>
		private void btAnalyzeFile_Click_Format_0x01(object sender, RoutedEventArgs e)
		{
			listBox1.Items.Clear();

			FileStream fs = null;
			try
			{
				fs = new FileStream(txHexFilePath.Text, FileMode.Open, FileAccess.Read, FileShare.Read);
				BinaryReader reader = new BinaryReader(fs);

				//
				// Читаем технологическую страницу
				//
				fs.Seek(0x0100, SeekOrigin.Begin);
				byte formatType = reader.ReadByte();
				if (formatType != 1)
					throw new Exception("Invalid format type");

				uint counterContactTime = reader.ReadUInt32();
				ushort totalNumberOfEvents = reader.ReadUInt16();
				ushort startEventIndex = reader.ReadUInt16();
				uint lastEventNumber = reader.ReadUInt32();
				byte transferStatus = reader.ReadByte();
				if (transferStatus != 1)
					throw new Exception("Transfer is not completed");

				byte[] lockSerialNumber = reader.ReadBytes(3);

				byte totalNumberOfKeys = reader.ReadByte();

				txInfo.Text = String.Format("Серийный номер замка: {4:X02} {5:X02} {6:X02};   Contact Time (WDTCounter): {0};\r\nNumberOfEvents: {1};    startEventIndex: {2};    lastEventNumber: {3};\r\nNumberOfKeys: {7}\r\n",
					counterContactTime, totalNumberOfEvents, startEventIndex, lastEventNumber,
					lockSerialNumber[0], lockSerialNumber[1], lockSerialNumber[2], totalNumberOfKeys);

				//
				// Осталось распарсить события и ключи
				//

				int eventsStartAddress = 0x0120;
				fs.Seek(eventsStartAddress, SeekOrigin.Begin);
				long eventAddress;
				EventLogEntry[] progEvents = new EventLogEntry[totalNumberOfEvents];

				for (int i = 0; i < totalNumberOfEvents; i++)
				{
					eventAddress = eventsStartAddress + i * 9;
					fs.Seek(eventAddress, SeekOrigin.Begin);
					byte[] progEntriesBuffer = reader.ReadBytes(9);
					progEvents[i] = new EventLogEntry();
					progEvents[i].ParseBinaryEntry(progEntriesBuffer, false);
				}

				uint firstEventNumber = lastEventNumber - totalNumberOfEvents;


				for (int i = 0; i < totalNumberOfEvents; i++)
				{
					ushort idx = (ushort)((startEventIndex + i) % totalNumberOfEvents);
					progEvents[idx].GlobalEventNumber = (uint)(firstEventNumber + i);

					listBox1.Items.Add(progEvents[idx].Line);
				}


				//
				// И считаем ключи
				//
				EventLogEntry[] progKeys = new EventLogEntry[totalNumberOfKeys];

				int keysStartAddress = 0x12C0;
				for (int i = 0; i < totalNumberOfKeys; i++)
				{
					eventAddress = keysStartAddress + i * 7;
					fs.Seek(eventAddress, SeekOrigin.Begin);
					byte[] progKeysBuffer = reader.ReadBytes(7);
					progKeys[i] = new EventLogEntry();
					progKeys[i].ParseKeyIDAndGroup(progKeysBuffer);
				}


				dataGridLockBase.ItemsSource = progKeys;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Error");
			}
			finally
			{
				if (fs != null)
					fs.Close();
			}
		}


		private void btAnalyzeFile_Click(object sender, RoutedEventArgs e)
		{
			AnalyzeFile(txHexFilePath.Text);
		}


		/// <summary>
		/// Decodes a full dump in format 2. The 19-byte header at 0x0100 is CRC-checked first and
		/// then reread field by field, little-endian as BinaryReader reads it. A wrong CRC, a
		/// format byte other than 2 or a transfer status other than 1 throws; the error shows in
		/// one message box and the list stays cleared. Events are then read, numbered and listed
		/// oldest first, and the keys are bound to the grid.
		/// </summary>
		private void AnalyzeFile(string hexFilePath)
		{
			listBox1.Items.Clear();

			FileStream fs = null;
			try
			{
				fs = new FileStream(hexFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
				BinaryReader reader = new BinaryReader(fs);

				//
				// Читаем технологическую страницу
				//
				fs.Seek(0x0100, SeekOrigin.Begin);

				// 18 data bytes (format 1, contact time 4, event count 2, start index 2, last
				// number 4, status 1, serial 3, key count 1), plus the CRC in byte 18.
				byte[] techPageEntryBuffer = reader.ReadBytes(19);
				byte calcResult = EventLogEntry.calcCRC(techPageEntryBuffer, 18);

				if (calcResult != techPageEntryBuffer[18])
				{
					throw new Exception("Неправильная контрольная сумма для технологической страницы журнала!");
				}

				// Rewinds so the field reads below start again at the format byte.
				fs.Seek(0x0100, SeekOrigin.Begin);


				byte formatType = reader.ReadByte();
				if (formatType != 2)
					throw new Exception("Invalid format type");

				uint counterContactTime = reader.ReadUInt32();
				ushort totalNumberOfEvents = reader.ReadUInt16();
				ushort startEventIndex = reader.ReadUInt16();
				uint lastEventNumber = reader.ReadUInt32();
				byte transferStatus = reader.ReadByte();
				if (transferStatus != 1)
					throw new Exception("Transfer is not completed");

				byte[] lockSerialNumber = reader.ReadBytes(3);

				byte totalNumberOfKeys = reader.ReadByte();



				txInfo.Text = String.Format("Серийный номер замка: {4:X02} {5:X02} {6:X02};   Contact Time (WDTCounter): {0};\r\nNumberOfEvents: {1};    startEventIndex: {2};    lastEventNumber: {3};\r\nNumberOfKeys: {7}; Tech Page CRC: {8:X02}\r\n",
					counterContactTime, totalNumberOfEvents, startEventIndex, lastEventNumber,
					lockSerialNumber[0], lockSerialNumber[1], lockSerialNumber[2], totalNumberOfKeys, calcResult);

				//
				// Осталось распарсить события и ключи
				//

				int eventsStartAddress = 0x0120;
				fs.Seek(eventsStartAddress, SeekOrigin.Begin);

				// With useDS1996 false, records are 10 bytes and each carries its own CRC. Setting
				// it true switches to 9-byte records without a CRC and replaces the three header
				// counters with fixed values.
				bool useDS1996 = false;

				int entityLength = useDS1996 ? 9 : 10;
				bool checkEntityCRC = useDS1996 ? false:true;

				if (useDS1996)
				{
					lastEventNumber = 1010;
					startEventIndex = 242;
					totalNumberOfEvents = 256;
				}

				long eventAddress = 0;
				EventLogEntry[] progEvents = new EventLogEntry[totalNumberOfEvents];

				// Records are stored by slot, not by age. Each is read at 0x0120 plus the slot
				// times the record length, so slot 3 of 10-byte records starts at 0x013E.
				for (int i = 0; i < totalNumberOfEvents; i++)
				{
					eventAddress = eventsStartAddress + i * entityLength;
					fs.Seek(eventAddress, SeekOrigin.Begin);
					byte[] progEntriesBuffer = reader.ReadBytes(entityLength);
					progEvents[i] = new EventLogEntry();
					progEvents[i].ParseBinaryEntry(progEntriesBuffer, checkEntityCRC);
				}

				// The oldest event number is the last number minus the count, so the listed
				// numbers run from there up to lastEventNumber minus one.
				uint firstEventNumber = lastEventNumber - totalNumberOfEvents;


				for (int i = 0; i < totalNumberOfEvents; i++)
				{
					// startEventIndex is the slot of the oldest event, and the buffer wraps
					// around. With 4 events, start 2 and last number 10, slots 2, 3, 0, 1 get
					// numbers 6, 7, 8, 9 and are listed in that order. A count of 0 skips the
					// loop, so the modulo never divides by zero.
					ushort idx = (ushort)((startEventIndex + i) % totalNumberOfEvents);
					progEvents[idx].GlobalEventNumber = (uint)(firstEventNumber + i);

					listBox1.Items.Add(progEvents[idx].Line);
				}


				//
				// И считаем ключи
				//
				EventLogEntry[] progKeys = new EventLogEntry[totalNumberOfKeys];

				// Key records are 8 bytes each from 0x1200: six ID bytes, the group, then the CRC.
				// A bad CRC shows in the grid as error text rather than stopping the parse.
				int keysStartAddress = 0x1200;
				for (int i = 0; i < totalNumberOfKeys; i++)
				{
					eventAddress = keysStartAddress + i * 8;
					fs.Seek(eventAddress, SeekOrigin.Begin);
					byte[] progKeysBuffer = reader.ReadBytes(8);
					progKeys[i] = new EventLogEntry();
					progKeys[i].ParseKeyIDAndGroup(progKeysBuffer);
				}



				dataGridLockBase.ItemsSource = progKeys;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Ошибка");
			}
			finally
			{
				if (fs != null)
					fs.Close();
			}
		}

		/// <summary>
		/// Writes the dump path, the header text, the key section and the event list to a text file
		/// the user chooses, then tries to open it in the associated application. The key section
		/// starts with the line ExtractKeysList looks for and ends with the dashed line that stops
		/// it, so an export can feed the programming step.
		/// </summary>
		private void btExportResults_Click(object sender, RoutedEventArgs e)
		{
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.Filter = "Text Files|*.txt|All Files|*.*";
			dlg.InitialDirectory = Path.GetDirectoryName(txHexFilePath.Text);
			if (dlg.ShowDialog() != true)
				return;


			string filePath = dlg.FileName;
			StreamWriter sw = File.CreateText(filePath);

			try
			{
				
				sw.WriteLine("DS1996 File: {0}", txHexFilePath.Text);
				sw.WriteLine(txInfo.Text);

				sw.WriteLine("База замка:");
				// Before any analysis ItemsSource is null; the loop then runs over an empty array
				// and writes the heading with no rows.
				foreach (EventLogEntry eve in dataGridLockBase.ItemsSource ?? new EventLogEntry[0])
				{
					// Writes the ID, group name and group number as three quoted fields, the shape
					// KeyIDAndKeyGroup.FromLine splits on.
					sw.WriteLine("\"{0}\",\"{1}\",\"{2}\"", eve.KeyID, eve.KeyGroupString, eve.KeyGroup);
				}

				sw.WriteLine("---------------------------------------");

				sw.WriteLine("События:");
				foreach (string line in listBox1.Items)
				{
					sw.WriteLine(line);
				}
			}
			finally
			{
				if (sw != null)
					sw.Dispose();
			}

			try
			{
				// A failure to open the file, for example when no program is associated with it,
				// is ignored because the save has already succeeded.
				Process.Start(filePath);
			}
			catch { };
			MessageBox.Show("Результаты сохранены!");
		}

		

		/// <summary>
		/// Collects keys from the lines between a line starting with "База замка:" and the first
		/// line starting with 15 dashes, skipping keys whose ID string is already listed. Lines
		/// that fail to parse are reported and blank lines are skipped silently. At the 201st
		/// unique key it warns and returns the first 200, which fill exactly 32 + 200 * 8 = 1632
		/// bytes. It returns null, after a message, only when something throws outside FromLine,
		/// such as reading the file.
		/// </summary>
		public List<KeyIDAndKeyGroup> ExtractKeysList(string txtFilePath)
		{
			try
			{
				string[] lines = File.ReadAllLines(txtFilePath);

				string startToken = "База замка:";
				string endToken = "---------------";

				bool started = false;

				List<KeyIDAndKeyGroup> kkList = new List<KeyIDAndKeyGroup>();
				for (int i = 0; i < lines.Length; i++)
				{
					string line = lines[i];

					// The end-token test comes before the started check, so a dashed line stops
					// the scan even before the start line has been seen.
					if (line.StartsWith(startToken))
					{
						started = true;
					}
					else if (line.StartsWith(endToken))
					{
						break;
					}
					else if (started)
					{
						KeyIDAndKeyGroup kk = KeyIDAndKeyGroup.FromLine(line);
						if (kk != null)
						{
							bool bFound = false;
							foreach (KeyIDAndKeyGroup kkX in kkList)
							{
								// Duplicates are matched by the formatted ID string, so the group
								// from the first occurrence is kept.
								if (kkX.KeyIDString == kk.KeyIDString)
								{
									bFound = true;
									break;
								}
							}

							if (!bFound)
							{
								if (kkList.Count == 200)
								{
									MessageBox.Show("Найдено более 200 ключей. \r\nТолько 200 первых найденых ключей будут записаны в секцию программирования");
									return kkList;
								}
								kkList.Add(kk);
							}
						}
						else
						{
							if (line.Trim().Length != 0)
							{
								MessageBox.Show(String.Format("Невозможно извлечь ключ из строки:\r\n{0}", line));
							}
						}
					}
				}

				return kkList;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Turns a chosen export file into a programming image saved where the user picks;
		/// PrepareProgrammingFile then offers to write it.
		/// </summary>
		private void btPrepareProgrammingFile_Click(object sender, RoutedEventArgs e)
		{

			OpenFileDialog dlg = new OpenFileDialog();
			dlg.InitialDirectory = Path.GetDirectoryName(txHexFilePath.Text);
			dlg.Filter = "Text Files|*.txt|All Files|*.*";
			dlg.Multiselect = false;
			if (dlg.ShowDialog() != true)
				return;

			string textFilePath = dlg.FileName;
			List<KeyIDAndKeyGroup> kkList = ExtractKeysList(textFilePath);


			if ((kkList == null) || (kkList.Count == 0))
			{
				MessageBox.Show("В текстовом файле не найдено ключей!");
				return;
			}


			SaveFileDialog saveFileDlg = new SaveFileDialog();
			saveFileDlg.Filter = "Binary Files|*.bin|All Files|*.*";
			saveFileDlg.InitialDirectory = Path.GetDirectoryName(txHexFilePath.Text);
			if (saveFileDlg.ShowDialog() != true)
				return;

			string keyFilePath = saveFileDlg.FileName;

			PrepareProgrammingFile(keyFilePath, kkList, true);
		}


		/// <summary>
		/// Builds the image: 4 fixed header bytes, the key count and the CRC of those 5 bytes, then
		/// the key records from offset 32, padded with zeros to 1632 bytes. It returns false after
		/// a message if the file cannot be written or the batch file fails to start. With
		/// offerProgramming false it only builds the file, which the programming handlers need
		/// before writing.
		/// </summary>
		private bool PrepareProgrammingFile(string filePath, List<KeyIDAndKeyGroup> kkList, bool offerProgramming)
		{
			FileStream fs = null;
			try
			{
				fs = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);

				BinaryWriter writer = new BinaryWriter(fs);

				//
				// Генерируем технологическую запись
				//
				byte[] progTechPage = new byte[] { 0x04, 0x09, 0x19, 0x82 };
				writer.Write(progTechPage);
				// The count fits in a byte because ExtractKeysList caps the list at 200.
				writer.Write((byte)kkList.Count);

				// The header is copied into a scratch buffer so calcCRC runs over exactly the 5
				// bytes just written.
				byte[] buf4 = new byte[32];
				for (int i = 0; i < 4; i++)
					buf4[i] = progTechPage[i];
				buf4[4] = (byte)kkList.Count;

				buf4[5] = MainWindow.EventLogEntry.calcCRC(buf4, 5);
				writer.Write(buf4[5]);



				// Keys start at offset 32, which is ProgrSect_FirstKey_Offset minus
				// ProgrSect_TechPage_Offset.
				fs.Seek(32, SeekOrigin.Begin);

				//
				// Секция ключей
				//
				foreach (KeyIDAndKeyGroup kk in kkList)
				{
					writer.Write(kk.buffer);
				}


				// Pads one byte at a time up to the 1632 bytes that the write and verify steps
				// transfer, so a short key list still gives a full-size image.
				while (fs.Length < 1632)
					writer.Write((byte)0);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
				return false;
			}
			finally
			{
				if (fs != null)
					fs.Close();
			}


			// Each repeat runs the batch file again with the same image; Process.Start does not
			// wait for it to finish.
			if (offerProgramming)
			{
				MessageBox.Show(String.Format("Найдено и записано в файл {0} уникальных ключей", kkList.Count), "Информация");

				//
				// Будем программировать из файла? Да или Нет?
				//
				if (MessageBox.Show(String.Format("Запрограммировать DS1996 прямо сейчас созданным файлом?\r\n\r\nDS1996 может быть запрограммирован вручную следующей командой:\r\ntmdrvapp /write 6208 1632 \"{0}\"\r\nили\r\nWrite_Progr_File.bat \"{0}\"\r\n", filePath),
					"Программировать?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					try
					{
						bool doOver = false;
						do
						{
							System.Diagnostics.Process.Start("Write_Progr_File.bat", String.Format("\"{0}\"", filePath));

							if (MessageBox.Show("Повторить запись?", "Повторить запись?"
								, MessageBoxButton.YesNo, MessageBoxImage.Question)
									== MessageBoxResult.Yes)
							{
								doOver = true;
							}
							else
							{
								doOver = false;
							}
						} while (doOver);
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Checks calcCRC against four sample 8-byte key records whose last byte is the expected
		/// CRC of the first seven, and shows a message for each mismatch.
		/// </summary>
		private void TestCRC()
		{
			byte[] keyBytes1 = new byte[] { 0x0C, 0x37, 0x35, 0x2B, 0x00, 0x00, 0x00, 0xDF };
			byte[] keyBytes2 = new byte[] { 0x0C, 0x36, 0x3C, 0x2B, 0x00, 0x00, 0x00, 0x1B };

			byte[] keyBytes3 = new byte[] { 0x0C, 0xB5, 0x1A, 0x2B, 0x00, 0x00, 0x00, 0xCC };
			byte[] keyBytes4 = new byte[] { 0x0C, 0xB7, 0x06, 0x2B, 0x00, 0x00, 0x00, 0xFF };

			List<byte[]> keyBytesList = new List<byte[]>();
			keyBytesList.Add(keyBytes1);
			keyBytesList.Add(keyBytes2);
			keyBytesList.Add(keyBytes3);
			keyBytesList.Add(keyBytes4);

			foreach (byte[] kb in keyBytesList)
			{
				byte crc = EventLogEntry.calcCRC(kb, 7);
				if (crc != kb[7])
				{
					MessageBox.Show(String.Format("CRC mistmatch: {0:X02} vs {1:X02}", keyBytes1[7], crc));
				}
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			TestCRC();
		}


		public delegate void DelegateAddLogLinePrepared(string lineWithTimeStamp);
		private DelegateAddLogLinePrepared _delegateAddLogPrepared = null;
		/// <summary>
		/// Creates the delegate for AddLogLinePrepared on first use and reuses it for every
		/// Dispatcher.Invoke.
		/// </summary>
		private DelegateAddLogLinePrepared delegateAddLogPrepared
		{
			get
			{
				if (_delegateAddLogPrepared == null)
				{
					_delegateAddLogPrepared = new DelegateAddLogLinePrepared(AddLogLinePrepared);
				}

				return _delegateAddLogPrepared;
			}
		}

		/// <summary>
		/// Appends one time-stamped line to the log through Dispatcher.Invoke, which blocks the
		/// caller until the UI thread has added it. Tool output passed without arguments skips
		/// String.Format, so braces in it cannot cause a format error. If formatting throws, the
		/// raw format string is used instead. A null format string is dropped.
		/// </summary>
		private void ThreadSafeAddLogLine(string formatStr, params object[] pArr)
		{
			if (formatStr == null)
				return;

			string line = null;

			try
			{
				if ((pArr == null) || (pArr.Length == 0))
				{
					line = formatStr;
				}
				else
				{
					line = String.Format(formatStr, pArr);
				}
			}
			catch (Exception)
			{
				line = formatStr;
			}

			string lineWithTimeStamp = String.Format("[{0}] {1}",
				DateTime.Now.ToString("hh:mm:ss tt"), line);

			this.Dispatcher.Invoke(delegateAddLogPrepared, new object[] { lineWithTimeStamp });
		}


		/// <summary>
		/// Runs on the UI thread; selecting the new last item keeps the latest line highlighted.
		/// </summary>
		private void AddLogLinePrepared(string lineWithTimeStamp)
		{
			lbxLog.Items.Add(lineWithTimeStamp);

			lbxLog.SelectedIndex = lbxLog.Items.Count - 1;
			lbxLog.InvalidateVisual();
		}




		/// <summary>
		/// Reads the device on the UI thread and waits for the result. It dumps 0x2000 bytes from
		/// address 0 into a .hex file in the application folder, logs the tool output, analyzes the
		/// dump and then deletes it.
		/// </summary>
		private void btReadAndAnalyze_Click_SYNC(object sender, RoutedEventArgs e)
		{
			this.Cursor = Cursors.Wait;

			lbxLog.Items.Clear();
			string exePath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			string tmrDrvAppPath = String.Format(@"{0}\TmDrvApp.exe", exePath);
			string workDir = System.AppDomain.CurrentDomain.BaseDirectory;
			// A GUID name keeps each read from clashing with an earlier temp file.
			string tempHexPath = String.Format(@"{0}\{1}.hex", workDir, Guid.NewGuid().ToString("N"));

			USBReader usbReader = new USBReader(tmrDrvAppPath, workDir);
			List<string> stdout = null;
			List<string> stderr = null;

			SetStatus("Читается иБаттон...");
			if (usbReader.ReadIntoFile(tempHexPath, 0x0000, 0x2000, out stderr, out stdout))
			{
				SetStatus("Чтение успешно завершено.");

				foreach (string line in stdout)
				{
					ThreadSafeAddLogLine(line);
				}

				this.Cursor = Cursors.Arrow;
				AnalyzeFile(tempHexPath);
				try
				{
					File.Delete(tempHexPath);
				}
				catch { }
			}
			else
			{
				SetStatus("Ошибка чтения.");
				foreach (string line in stderr)
				{
					ThreadSafeAddLogLine(line);
				}
				foreach (string line in stdout)
				{
					ThreadSafeAddLogLine(line);
				}

				this.Cursor = Cursors.Arrow;
				MessageBox.Show("Ошибка чтения иБаттон", "Ошибка");
			}
		}


		/// <summary>
		/// Performs the same read as the synchronous variant, but queued on the thread pool. The
		/// button stays disabled until ProcessExit re-enables it, so reads cannot overlap.
		/// </summary>
		private void btReadAndAnalyze_Click(object sender, RoutedEventArgs e)
		{
			btReadAndAnalyze.IsEnabled = false;

			lbxLog.Items.Clear();
			string exePath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			string tmrDrvAppPath = String.Format(@"{0}\TmDrvApp.exe", exePath);

			string workDir = System.AppDomain.CurrentDomain.BaseDirectory;
			string tempHexPath = String.Format(@"{0}\{1}.hex", workDir, Guid.NewGuid().ToString("N"));

			USBReader usbReader = new USBReader(tmrDrvAppPath, workDir);

			// Both handlers go through the Dispatcher, so control access runs on the UI thread
			// whichever thread raises the event.
			usbReader.MessageReceived += (USBReader msgSender, string message) =>
			{
				this.Dispatcher.Invoke(new Action(() =>
				{
					ThreadSafeAddLogLine(message);
				}));
			};

			usbReader.ProcessExit += (USBReader usb) =>
			{
				this.Dispatcher.Invoke(new Action(() =>
				{
					if (usb.Result)
					{
						SetStatus("Чтение успешно завершено.");
						AnalyzeFile(usb.FilePath);
					}
					else
					{
						SetStatus("Ошибка чтения.");
						MessageBox.Show("Ошибка чтения иБаттон", "Ошибка");
					}

					try
					{
						// Deletes the temp dump on both outcomes, after AnalyzeFile has finished
						// with it.
						File.Delete(tempHexPath);
					}
					catch { }

					this.Cursor = Cursors.Arrow;
					btReadAndAnalyze.IsEnabled = true;
				}));
			};

			this.Cursor = Cursors.Wait;
			SetStatus("Читается иБаттон...");
			// These are set before queuing because the work item can start as soon as a pool
			// thread is free.
			usbReader.FilePath = tempHexPath;
			usbReader.Offset = 0x0000;
			usbReader.Length = 0x2000;
			ThreadPool.QueueUserWorkItem(usbReader.ReadIntoFileAsync);
		}

		/// <summary>
		/// Programs the device and waits for the result on the UI thread. It builds the image into
		/// a temp .bin, writes it at ProgrSect_TechPage_Offset, reads 1632 bytes back into a second
		/// temp file and compares the two byte by byte. A failed write, or a failed or mismatching
		/// read-back, is retried after a 5 s countdown. Both temp files are deleted at the end.
		/// </summary>
		private void btProgramDS1996_Click_SYNCH(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.InitialDirectory = Path.GetDirectoryName(txHexFilePath.Text);
			dlg.Filter = "Text Files|*.txt|All Files|*.*";
			dlg.Multiselect = false;
			if (dlg.ShowDialog() != true)
				return;

			string textFilePath = dlg.FileName;
			List<KeyIDAndKeyGroup> kkList = ExtractKeysList(textFilePath);


			if ((kkList == null) || (kkList.Count == 0))
			{
				MessageBox.Show("В текстовом файле не найдено ключей!");
				return;
			}

			this.Cursor = Cursors.Wait;

			lbxLog.Items.Clear();
			string exePath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			string tmrDrvAppPath = String.Format(@"{0}\TmDrvApp.exe", exePath);

			string workDir = System.AppDomain.CurrentDomain.BaseDirectory;
			string binFilePath = String.Format(@"{0}\{1}.bin", workDir, Guid.NewGuid().ToString("N"));
			string verifyPath = String.Format(@"{0}\{1}.bin", workDir, Guid.NewGuid().ToString("N"));

			if (!PrepareProgrammingFile(binFilePath, kkList, false))
				return;



			USBReader usbReader = new USBReader(tmrDrvAppPath, workDir);
			List<string> stdout;
			List<string> stderr;
			{
				// Each failure decrements before the test; the test passes at 2, 1 and 0, so up to
				// four attempts are made in all.
				int nAttemptsLeft = 3;
				bool writeCompleted = false;
				while (true)
				{
					// Removes the read-back left by a previous attempt so FilesEqual never
					// compares old data.
					if (File.Exists(verifyPath))
					{
						try
						{
							File.Delete(verifyPath);
						}
						catch
						{
						}
					}

					this.Cursor = Cursors.Wait;
					SetStatus("Пишется иБаттон...");

					if (usbReader.WriteIntoDS1996(binFilePath, ProgrSect_TechPage_Offset, 1632, out stderr, out stdout))
					{
						foreach (string line in stdout)
						{
							ThreadSafeAddLogLine(line);
						}

						SetStatus("Проверка записи...");
						if (usbReader.ReadIntoFile(verifyPath, ProgrSect_TechPage_Offset, 1632, out stderr, out stdout))
						{
							if (FilesEqual(binFilePath, verifyPath))
							{
								SetStatus("Файл программирования успешно записан в DS1996...");
								MessageBox.Show("Файл программирования успешно записан в иБаттон", "Успех");
								this.Cursor = Cursors.Arrow;

							}
							else
							{
								SetStatus("Ошибка проверки записи");
								foreach (string line in stderr)
								{
									ThreadSafeAddLogLine(line);
								}
								foreach (string line in stdout)
								{
									ThreadSafeAddLogLine(line);
								}

								// A verify failure retries the whole write, not just the
								// read-back.
								if (--nAttemptsLeft >= 0)
								{
									Delay(5);
									continue;
								}

								this.Cursor = Cursors.Arrow;
								MessageBox.Show("Ошибка проверки записи иБаттон", "Ошибка");
							}
						}
						else
						{
							if (--nAttemptsLeft >= 0)
							{
								Delay(5);
								continue;
							}

							this.Cursor = Cursors.Arrow;
							MessageBox.Show("Ошибка проверки записи иБаттон", "Ошибка");
						}

						// Reached after success or when verify retries run out. writeCompleted
						// only records that a write worked, so the general write error below is
						// not shown on top of a verify error.
						this.Cursor = Cursors.Arrow;
						writeCompleted = true;
						break;
					}
					else
					{
						foreach (string line in stderr)
						{
							ThreadSafeAddLogLine(line);
						}
						foreach (string line in stdout)
						{
							ThreadSafeAddLogLine(line);
						}
						this.Cursor = Cursors.Arrow;

						SetStatus("Ошибка записи иБаттон");

						if (--nAttemptsLeft < 0)
							break;
						Delay(5);
					}
				}


				if (!writeCompleted)
					MessageBox.Show("Ошибка записи иБаттон", "Ошибка");
			}
			if (File.Exists(binFilePath))
			{
				try
				{
					File.Delete(binFilePath);
				}
				catch
				{
				}
			}

			if (File.Exists(verifyPath))
			{
				try
				{
					File.Delete(verifyPath);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Programs the device asynchronously: the same write, read-back and compare as the
		/// blocking variant, chained through ProcessExit handlers. The writer's NAttemptsLeft is
		/// the single retry counter. The verify reader keeps the writer in SourceUSBReader, so a
		/// failed or mismatching read-back spends the same counter and restarts the write. The
		/// button is re-enabled only on a final outcome, and the temp files are deleted only on a
		/// final outcome too.
		/// </summary>
		private void btProgramDS1996_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
			dlg.Filter = "Text Files|*.txt|All Files|*.*";
			dlg.Multiselect = false;
			if (dlg.ShowDialog() != true)
				return;

			string textFilePath = dlg.FileName;
			List<KeyIDAndKeyGroup> kkList = ExtractKeysList(textFilePath);


			if ((kkList == null) || (kkList.Count == 0))
			{
				MessageBox.Show("В текстовом файле не найдено ключей!");
				return;
			}

			string exePath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			string tmrDrvAppPath = String.Format(@"{0}\TmDrvApp.exe", exePath);

			string workDir = System.AppDomain.CurrentDomain.BaseDirectory;
			string binFilePath = String.Format(@"{0}\{1}.bin", workDir, Guid.NewGuid().ToString("N"));
			string verifyPath = String.Format(@"{0}\{1}.bin", workDir, Guid.NewGuid().ToString("N"));

			if (!PrepareProgrammingFile(binFilePath, kkList, false))
				return;


			this.btProgramDS1996.IsEnabled = false;

			this.Cursor = Cursors.Wait;

			lbxLog.Items.Clear();

			USBReader usbReader = new USBReader(tmrDrvAppPath, workDir);

			usbReader.FilePath = binFilePath;
			usbReader.VerifyPath = verifyPath;
			usbReader.Offset = ProgrSect_TechPage_Offset;
			usbReader.Length = 1632;
			// Allows three retries after the first attempt, as in the blocking variant.
			usbReader.NAttemptsLeft = 3;
			usbReader.MessageReceived += (USBReader msgSender, string message) =>
			{
				ThreadSafeAddLogLine(message);
			};

			usbReader.ProcessExit += (USBReader usb) =>
			{
				if (usb.Result)
				{

					SetStatus("Проверка записи...");

					// A new reader is created for each verification from the writer's tool path
					// and folder, so the writer and its handlers stay as they are for a possible
					// retry.
					USBReader usbReader2 = new USBReader(usb.tmrDrvAppPath, usb.workDir);

					usbReader2.FilePath = verifyPath;
					usbReader2.Offset = ProgrSect_TechPage_Offset;
					usbReader2.Length = 1632;
					usbReader2.SourceUSBReader = usb;

					usbReader2.MessageReceived += (USBReader msgSender, string message) =>
						{
							ThreadSafeAddLogLine(message);
						};

					usbReader2.ProcessExit += (USBReader usbV) =>
					{
						if (usbV.Result)
						{
							if (FilesEqual(binFilePath, verifyPath))
							{
								SetStatus("Файл программирования успешно записан в DS1996...");

								this.Dispatcher.Invoke(new Action(() =>
								{
									this.Cursor = Cursors.Arrow;
									MessageBox.Show("Файл программирования успешно записан в иБаттон", "Успех");
								}));
							}
							else
							{
								SetStatus("Ошибка проверки записи");

								// On a retry the handler returns early and skips the cleanup
								// below, so the image is still there for the next write.
								int nAttemptsLeft = --usbV.SourceUSBReader.NAttemptsLeft;
								if (nAttemptsLeft >= 0)
								{
									Delay(5);
									AttemptWrite(usbV.SourceUSBReader);
									return;
								}
								else
								{
									this.Dispatcher.Invoke(new Action(() =>
									{
										this.Cursor = Cursors.Arrow;
										MessageBox.Show("Ошибка проверки записи иБаттон", "Ошибка");
									}));
								}
							}
						}
						else
						{
							int nAttemptsLeft = --usbV.SourceUSBReader.NAttemptsLeft;
							if (nAttemptsLeft >= 0)
							{
								Delay(5);
								AttemptWrite(usbV.SourceUSBReader);
								return;
							}
							else
							{
								this.Dispatcher.Invoke(new Action(() =>
								{
									this.Cursor = Cursors.Arrow;
									MessageBox.Show("Ошибка проверки записи иБаттон", "Ошибка");
								}));
							}
						}

						// Reached on success or once the retries are used up.
						if (File.Exists(binFilePath))
						{
							try
							{
								File.Delete(binFilePath);
							}
							catch
							{
							}
						}

						if ((File.Exists(verifyPath)))
						{
							try
							{
								File.Delete(verifyPath);
							}
							catch
							{
							}
						}

						this.Dispatcher.Invoke(new Action(() =>
						{
							this.btProgramDS1996.IsEnabled = true;
						}));
					};


					ThreadPool.QueueUserWorkItem(usbReader2.ReadIntoFileAsync);
				}
				else
				{
					SetStatus("Ошибка записи иБаттон");


					// The write failed: it retries with the same reader, whose handlers lead back
					// here, or cleans up and reports once the counter is spent.
					int nAttemptsLeft = --usb.NAttemptsLeft;
					if (nAttemptsLeft >= 0)
					{
						Delay(5);
						AttemptWrite(usb);
					}
					else
					{
						if (File.Exists(binFilePath))
						{
							try
							{
								File.Delete(binFilePath);
							}
							catch
							{
							}
						}

						if (File.Exists(verifyPath))
						{
							try
							{
								File.Delete(verifyPath);
							}
							catch
							{
							}
						}



						// The cursor, the message and the button are handled inside
						// Dispatcher.Invoke so they run on the UI thread whichever thread raised
						// ProcessExit.
						this.Dispatcher.Invoke(new Action(() =>
						{
							this.Cursor = Cursors.Arrow;
							MessageBox.Show("Ошибка записи иБаттон", "Ошибка");
							this.btProgramDS1996.IsEnabled = true;
						}));
					}
				}
			};

			this.Cursor = Cursors.Wait;
			SetStatus("Пишется иБаттон...");
			AttemptWrite(usbReader);
		}

		/// <summary>
		/// Deletes a leftover read-back file, then queues the write on the thread pool; the
		/// reader's ProcessExit handler decides what happens next.
		/// </summary>
		private void AttemptWrite(USBReader usbReader)
		{
			if ((usbReader.VerifyPath != null) && File.Exists(usbReader.VerifyPath))
			{
				try
				{
					File.Delete(usbReader.VerifyPath);
				}
				catch
				{
				}
			}

			ThreadPool.QueueUserWorkItem(usbReader.WriteIntoDS1996Async);
		}

		/// <summary>
		/// Blocks the calling thread for nSeconds, refreshing the status every 200 ms with the
		/// seconds left to one decimal place, then restores the status it found. Called with 5, it
		/// shows about 25 updates.
		/// </summary>
		private void Delay(double nSeconds)
		{
			string tmpStatus = MyStatus;

			DateTime finishTime = DateTime.Now.AddSeconds(nSeconds);

			while (DateTime.Now < finishTime)
			{
				string statusToShow = String.Format("{0}.    Повтор через {1:F01} секунд", tmpStatus, (finishTime - DateTime.Now).TotalSeconds);
				SetStatus(statusToShow);

				Thread.Sleep(200);
			}

			SetStatus(tmpStatus);
		}


		/// <summary>
		/// Loads both files into memory and returns false on a length difference or at the first
		/// differing byte. Read errors, such as a missing file, propagate to the caller.
		/// </summary>
		private bool FilesEqual(string binFilePath, string verifyPath)
		{
			byte[] file1 = File.ReadAllBytes(binFilePath);
			byte[] file2 = File.ReadAllBytes(verifyPath);

			if (file1.Length != file2.Length)
				return false;

			for (int i = 0; i < file1.Length; i++)
			{
				if (file1[i] != file2[i])
					return false;
			}

			return true;
		}


		/// <summary>
		/// Uses the same formatting and fallback as ThreadSafeAddLogLine, without a time stamp. The
		/// value is set through Dispatcher.Invoke, so any thread can call this, and it returns once
		/// the UI thread has applied the value.
		/// </summary>
		private void SetStatus(string formatStr, params object[] pArr)
		{
			if (formatStr == null)
				return;

			string line = null;

			try
			{
				if ((pArr == null) || (pArr.Length == 0))
				{
					line = formatStr;
				}
				else
				{
					line = String.Format(formatStr, pArr);
				}
			}
			catch (Exception)
			{
				line = formatStr;
			}



			this.Dispatcher.Invoke(new Action(() =>
			{
				MyStatus = line;
			}));
		}

		private string _myStatus = "Готово";
		/// <summary>
		/// Setting it raises PropertyChanged so anything bound to MyStatus refreshes; it starts as
		/// the ready text.
		/// </summary>
		public string MyStatus
		{
			get { return _myStatus; }
			set
			{
				_myStatus = value;
				RaisePropertyChanged("MyStatus");
			}
		}

		private void RaisePropertyChanged(string propName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Analyzes any file picked in an unfiltered dialog and leaves the path box unchanged.
		/// </summary>
		private void btAnalyzeSingleFile_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			if (dlg.ShowDialog() != true)
				return;

			string filePath = dlg.FileName;

			AnalyzeFile(filePath);
		}
	}
}
