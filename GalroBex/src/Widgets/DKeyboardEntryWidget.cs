/*
 * Connects a touch keyboard-entry widget to a shared keyboard input controller, and emits that
 * widget's 48-byte touch configuration for the build. Create deserializes the JSON attributes
 * through Initial. A left-button release in mode 1 reads the current value at VP, configures and
 * starts the controller singleton, subscribes OnKeyboardInputEvent, and asks the host to show a
 * bitmap, icon or full-screen keyboard. Cancel or success unsubscribes, hides that keyboard,
 * writes the result back on success, and resets the controller. Generate picks a data, ASCII or
 * GBK layout by Input_Type; all three scale stored coordinates by the global horizontal and
 * vertical parameters.
 */
using VeldeZa.Tools;
using DGUSIconLibrary;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace GalroBex.Widgets
{
	public class DKeyboardEntryWidget:DWidget
	{
		public static readonly string s_widname = "KeyboardEntry";

		/// <summary>
		/// Null until Initial succeeds; every other member reads Attr.Extends without a null check,
		/// so a widget whose Initial failed must not be used.
		/// </summary>
		private DKeyboardEntryWidgetAttr Attr;
		/// <summary>
		/// Text encoding mode from 0 to 5, refreshed from the font's file name by ReadDGUSText and
		/// WriteDGUSText. SetInputControllerParams passes it on only for Input_Type 2. With
		/// Scan_Mode 0 nothing is read before the session starts, so the controller gets whatever
		/// value the last read or write left, or 0.
		/// </summary>
		private ushort encodeMode = 0;

		/// <summary>
		/// Returns null rather than a half-built widget when the JSON cannot be turned into
		/// attributes.
		/// </summary>
		public static DWidget Create(string type, JObject jsonObject)
		{
			DKeyboardEntryWidget w = new DKeyboardEntryWidget(type, jsonObject);
			if (w.Initial() != 0)
			{
				return null;
			}

			return w;
		}

		public DKeyboardEntryWidget(string type, JObject jsonObj)
			: base(type, jsonObj)
		{
			this.Classification = DWidgetClassification.Touch;
		}

		/// <summary>
		/// Deserializes the whole JSON object into the attribute class and hands its base and ND
		/// parts to the base Initial. Returns 0 on success and -1 on any exception, including
		/// missing or mistyped fields.
		/// </summary>
		public override int Initial()
		{
			try
			{
				this.Attr = JsonConvert.DeserializeObject<DKeyboardEntryWidgetAttr>(this.JsonObject.ToString());
				this.Initial(this.Attr.Base, this.Attr.Extends.ND);

				return 0;
			}
			catch (Exception)
			{
				return -1;
			}
		}

		/// <summary>
		/// Draws only the default mask; DrawBackground below draws nothing either.
		/// </summary>
		protected override void OnRender(DrawingContext dc)
		{
			DrawDefaultMask(dc);
		}

		/// <summary>
		/// Copies the attributes into the controller singleton before Start. For numeric input
		/// (Input_Type 0), Font_Ver is replaced by Font_Hor and Display_Mode is inverted, so 0
		/// becomes 1 and 1 becomes 0. Len_Text comes from MaxInputLen rather than the raw
		/// attribute. Always returns 0.
		/// </summary>
		private int SetInputControllerParams()
		{
			var controller = KeyboardInputController.GetInstance();

			// 设置输入参数
			controller.Input_Type = this.Attr.Extends.Input_Type;
			controller.NUM_I = this.Attr.Extends.NUM_I;
			controller.NUM_F = this.Attr.Extends.NUM_F;
			controller.Font_Hor = this.Attr.Extends.Font_Hor;
			controller.Font_Ver = (ushort)(this.Attr.Extends.Input_Type == 0 ? this.Attr.Extends.Font_Hor : this.Attr.Extends.Font_Ver);
			controller.Color1 = this.Attr.Extends.Color1;
			controller.Font_ID = this.Attr.Extends.Font_ID;
			controller.Len_Text = this.MaxInputLen();
			controller.Color2 = this.Attr.Extends.Color2;
			controller.Scan_Mode = (ushort)this.Attr.Extends.Scan_Mode;
			controller.Display_Mode = (ushort)(this.Attr.Extends.Input_Type == 0 ? 1 - this.Attr.Extends.Display_Mode : this.Attr.Extends.Display_Mode);
			controller.Scan1_Area_XS = this.Attr.Extends.Scan1_Area_XS;
			controller.Scan1_Area_YS = this.Attr.Extends.Scan1_Area_YS;
			controller.Scan0_Area_XS = this.Attr.Extends.Scan0_Area_XS;
			controller.Scan0_Area_XE = this.Attr.Extends.Scan0_Area_XE;
			controller.Scan0_Area_YS = this.Attr.Extends.Scan0_Area_YS;
			controller.Scan0_Area_YE = this.Attr.Extends.Scan0_Area_YE;
			controller.KB_Source = this.Attr.Extends.KB_Source;
			controller.Limits_En = this.Attr.Extends.Limits_En;
			controller.V_Min = this.Attr.Extends.V_Min;
			controller.V_Max = this.Attr.Extends.V_Max;
			controller.EncodeMode = (ushort)(this.Attr.Extends.Input_Type == 2 ? this.encodeMode : 0);

			return 0;
		}

		/// <summary>
		/// Handles the controller's events for the session this widget started. Cancel and success
		/// both unsubscribe first, so later sessions started by other widgets do not reach this
		/// handler. The keyboard is then hidden with the same source choice used to show it: bitmap
		/// with PIC_KB for source 2, icon with PIC_KB for source 1, icon with "-1" otherwise.
		/// </summary>
		public void OnKeyboardInputEvent(object sender, KeyboardInputEventArgs e)
		{
			if (e.Command == (int)KeyboardInputEventArgs.EventType.InputCancelResult)// 取消
			{
				KeyboardInputController.GetInstance().Handlers -= OnKeyboardInputEvent;

				if (this.Attr.Extends.KB_Source == 2)
				{
					this.NotifyHandler((int)DWidgetHandlerType.HandlerType_HideBMPKeyboard, this.Attr.Extends.PIC_KB.ToString());
				}
				else if (this.Attr.Extends.KB_Source == 1)
				{
					this.NotifyHandler((int)DWidgetHandlerType.HandlerType_HideIconKeyboard, this.Attr.Extends.PIC_KB.ToString());
				}
				else
				{
					this.NotifyHandler((int)DWidgetHandlerType.HandlerType_HideIconKeyboard, "-1");
				}

				// Clears the controller state so the next tap can start a new session; IsStart is
				// checked before starting.
				KeyboardInputController.GetInstance().Reset();
			}
			else if (e.Command == (int)KeyboardInputEventArgs.EventType.InputSuccessResult)// 结果
			{
				// Reads the entered string and writes it to VP before Reset below.
				KeyboardInputController.GetInstance().Handlers -= OnKeyboardInputEvent;

				if (this.Attr.Extends.KB_Source == 2)
				{
					// For the bitmap source, the result is written back only for numeric input,
					// through WriteDataInputValue.
					this.NotifyHandler((int)DWidgetHandlerType.HandlerType_HideBMPKeyboard, this.Attr.Extends.PIC_KB.ToString());

					// 获取键盘输入的值
					string inputValue = KeyboardInputController.GetInstance().GetString();

					if (this.Attr.Extends.Input_Type == 0)
					{
						this.WriteDataInputValue(this.Attr.Extends.VP, inputValue);
					}
				}
				else if (this.Attr.Extends.KB_Source == 1)
				{
					this.NotifyHandler((int)DWidgetHandlerType.HandlerType_HideIconKeyboard, this.Attr.Extends.PIC_KB.ToString());

					// 获取键盘输入的值
					string inputValue = KeyboardInputController.GetInstance().GetString();
					// 回写显示框
					this.WriteDGUSText(this.Attr.Extends.VP, inputValue, this.MaxInputLen());
				}
				else
				{
					this.NotifyHandler((int)DWidgetHandlerType.HandlerType_HideIconKeyboard, "-1");

					// 获取键盘输入的值
					string inputValue = KeyboardInputController.GetInstance().GetString();
					// 回写显示框
					this.WriteDGUSText(this.Attr.Extends.VP, inputValue, this.MaxInputLen());
				}

				KeyboardInputController.GetInstance().Reset();
			}
			else if (e.Command == (int)KeyboardInputEventArgs.EventType.InputRefreshResult)// 刷新
			{
				// A refresh event only redraws the widget.
				this.InvalidateVisual();
			}
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);

			// Acts only when the global mode parameter is exactly 1; any other mode ignores the
			// tap.
			if (GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_MODE, 0) != 1)// 非编辑模式
			{
				return;
			}

			// 已经在输入状态则忽略
			if (KeyboardInputController.GetInstance().IsStart)
			{
				return;
			}

            //读取DGUS当前值，若扫码模式=0（不读取原始数据则不读）
            string def_str = this.Attr.Extends.Scan_Mode == 0 ? "" : this.ReadDGUSText(this.Attr.Extends.VP, this.MaxInputLen());

			// For source 2 or source 1 with a negative PIC_KB, nothing is started and the tap has
			// no effect.
			if (this.Attr.Extends.KB_Source == 2)// Bitmap
			{
				if (this.Attr.Extends.PIC_KB >= 0)
				{
					// Order matters: parameters are set, then Start receives the initial text,
					// then the handler is subscribed, and only then is the keyboard shown.
					this.SetInputControllerParams();

					KeyboardInputController.GetInstance().Start(def_str);
					KeyboardInputController.GetInstance().Handlers += OnKeyboardInputEvent;

					// Stored coordinates are scaled by the global screen parameters and rounded;
					// for example 0.25 × 800 gives 200.
					ushort X = (ushort)Math.Round(this.Attr.Extends.KB_DisplayX * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
					ushort Y = (ushort)Math.Round(this.Attr.Extends.KB_DisplayY * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));
					// Bitmap keyboard message: picture id, X and Y joined by colons, for example
					// "3:200:120".
					string parameter = string.Format("{0}:{1}:{2}", this.Attr.Extends.PIC_KB, X, Y);
					this.NotifyHandler((int)DWidgetHandlerType.HandlerType_ShowBMPKeyboard, parameter);
				}
			}
			else if (this.Attr.Extends.KB_Source == 1)// Icon
			{
				if (this.Attr.Extends.PIC_KB >= 0)
				{
					this.SetInputControllerParams();

					KeyboardInputController.GetInstance().Start(def_str);
					KeyboardInputController.GetInstance().Handlers += OnKeyboardInputEvent;

					ushort X_display = (ushort)Math.Round(this.Attr.Extends.KB_DisplayX * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
					ushort Y_display = (ushort)Math.Round(this.Attr.Extends.KB_DisplayY * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));

					ushort X_scan1 = (ushort)Math.Round(this.Attr.Extends.Area_KB_XS * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
					ushort Y_scan1 = (ushort)Math.Round(this.Attr.Extends.Area_KB_YS * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));
					ushort X_scan2 = (ushort)Math.Round(this.Attr.Extends.Area_KB_XE * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
					ushort Y_scan2 = (ushort)Math.Round(this.Attr.Extends.Area_KB_YE * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));

					// Icon keyboard message has seven fields: picture id, display X and Y, then
					// the key area's start and end corners, each scaled like the display position.
					string parameter = string.Format("{0}:{1}:{2}:{3}:{4}:{5}:{6}", this.Attr.Extends.PIC_KB, X_display, Y_display, X_scan1, Y_scan1, X_scan2, Y_scan2);
					this.NotifyHandler((int)DWidgetHandlerType.HandlerType_ShowIconKeyboard, parameter);
				}
			}
			else
			{
				// Any source other than 1 or 2 opens the icon keyboard with picture id -1. Its
				// display point is at 0,0 and its scan area runs from 0,0 to the raw horizontal
				// and vertical parameters, so the whole screen.
				this.SetInputControllerParams();

				KeyboardInputController.GetInstance().Start(def_str);
				KeyboardInputController.GetInstance().Handlers += OnKeyboardInputEvent;

				ushort X_scan1 = 0;
				ushort Y_scan1 = 0;
				ushort X_scan2 = (ushort)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0);
				ushort Y_scan2 = (ushort)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0);
				ushort X_display = 0;
				ushort Y_dispaly = 0;

				string parameter = string.Format("{0}:{1}:{2}:{3}:{4}:{5}:{6}", -1, X_display, Y_dispaly, X_scan1, Y_scan1, X_scan2, Y_scan2);
				this.NotifyHandler((int)DWidgetHandlerType.HandlerType_ShowIconKeyboard, parameter);
			}
		}

		/// <summary>
		/// Takes the encoding name from the font file's name: the text after the last underscore,
		/// with the extension removed. For example, "x_y_GBK.bin" gives "GBK". If the path is
		/// empty, has no underscore, or ends in an underscore, the result is "ASCII".
		/// </summary>
		public string GetFontEncodeTypeById(int fontId)
		{
			string fontFilePath = IconLibrary.GetFontFilePathById(fontId);
			if (string.IsNullOrEmpty(fontFilePath))
				return "ASCII";

			string filename = Path.GetFileNameWithoutExtension(fontFilePath);

			int lastUnderscoreIndex = filename.LastIndexOf('_');
			if (lastUnderscoreIndex >= 0 && lastUnderscoreIndex < filename.Length - 1)
			{
				return filename.Substring(lastUnderscoreIndex + 1);
			}

			return "ASCII";
		}

		/// <summary>
		/// The match ignores case; any unknown name maps to 0, the single-byte mode.
		/// </summary>
		private ushort GetEncodeModeFromString(string encodeType)
		{
			switch (encodeType.ToUpper())
			{
				case "ASCII": return 0;
				case "GB2312": return 1;
				case "GBK": return 2;
				case "BIG5": return 3;
				case "SJIS": return 4;
				case "UNICODE": return 5;
				default: return 0;
			}
		}

		/// <summary>
		/// Numeric input is read as a typed value. Text input is read as a raw byte field of maxLen
		/// characters: one byte per character in mode 0 and two in every other mode, so Len_Text 10
		/// reads 10 or 20 bytes.
		/// </summary>
		private string ReadDGUSText(ushort vp, int maxLen)
		{
			if (this.Attr.Extends.Input_Type == 0)  // 数据输入
			{
				return ReadDataInputValue(vp);
			}

			// 文本输入：先获取编码模式
			string fontEncodeType = this.GetFontEncodeTypeById(this.Attr.Extends.Font_ID);
			// Stored in the field as well, so SetInputControllerParams, which runs after this
			// read, sees the same mode.
			this.encodeMode = GetEncodeModeFromString(fontEncodeType);

			int bytesPerChar = (this.encodeMode == 0) ? 1 : 2;
			int fieldByteCount = maxLen * bytesPerChar;

			// 读取 VP 原始字节
			byte[] rawBytes = this.AddressController!.ReadArray(vp, fieldByteCount);
			if (rawBytes == null) return "";

			// 解码文本
			return DecodeText(rawBytes, this.encodeMode);
		}

		/// <summary>
		/// Turns the VP value into the starting string for the keyboard. VP_Mode picks the width:
		/// 16, 32 or 64-bit integer, high or low byte of a word, or 32-bit float. A null
		/// controller, VP 0, an unknown mode or any read exception all give "0".
		/// </summary>
		private string ReadDataInputValue(ushort vp)
		{
			if (this.AddressController == null || vp == 0)
				return "0";

			try
			{
				int vpMode = this.Attr.Extends.VP_Mode;

				switch (vpMode)
				{
					case 0: // 16位整数
						short val16 = AddressController.ReadInt16(vp);
						return val16.ToString();

					case 1: // 32位整数
						int val32 = AddressController.ReadInt32(vp);
						return val32.ToString();

					case 2: // 单字节高位
						byte high = AddressController.ReadWORDH(vp);
						return high.ToString();

					case 3: // 单字节低位
						byte low = AddressController.ReadWORDL(vp);
						return low.ToString();

					case 4: // 64位整数
						long val64 = AddressController.ReadInt64(vp);
						return val64.ToString();

					case 5: // 32位浮点
						float valFloat = AddressController.ReadFloat(vp);
						// 根据小数位数格式化显示
						return valFloat.ToString("F" + this.Attr.Extends.NUM_F, CultureInfo.InvariantCulture);

					default:
						return "0";
				}
			}
			catch (Exception)
			{
				return "0"; // 发生错误时返回默认值
			}
		}

		/// <summary>
		/// Counterpart of ReadDGUSText. Numeric input goes through WriteDataInputValue. Text is
		/// encoded with the font's current mode into a fixed-size field and written at VP.
		/// </summary>
		private void WriteDGUSText(ushort vp, string txt, int maxLen)
		{
			if (this.Attr.Extends.Input_Type == 0)  // 数据输入
			{
				this.WriteDataInputValue(vp, txt);
				return;
			}

			// 文本输入：先获取当前字体的编码类型
			string fontEncodeType = this.GetFontEncodeTypeById(this.Attr.Extends.Font_ID);
			this.encodeMode = this.GetEncodeModeFromString(fontEncodeType);

			byte[] data = EncodeText(txt, this.encodeMode, maxLen);

			this.AddressController.WriteArray(vp, ref data);
		}

		/// <summary>
		/// Parses with NumberStyles.Any in invariant culture, so "1,234.5" is accepted; text that
		/// does not parse is stored as 0. Integer modes cast the double, which drops the fraction,
		/// so "12.7" is stored as 12. Exceptions from the address writes are swallowed.
		/// </summary>
		private void WriteDataInputValue(ushort vp, string value)
		{
			if (this.AddressController == null || vp == 0)
				return;

			try
			{
				// 解析输入值为数值
				if (!double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double numValue))
				{
					numValue = 0;
				}

				// 限幅检查
				if (this.Attr.Extends.Limits_En == 255)
				{
					if (numValue < this.Attr.Extends.V_Min || numValue > this.Attr.Extends.V_Max)
					{
						// 超出范围，不写入
						return;
					}
				}

				int vpMode = this.Attr.Extends.VP_Mode;

				switch (vpMode)
				{
					case 0: // 16位整数
						AddressController.WriteInt16(vp, (short)numValue);
						break;

					case 1: // 32位整数
						AddressController.WriteInt32(vp, (int)numValue);
						break;

					case 2: // 单字节高位
						AddressController.WriteWORDH(vp, (byte)numValue);
						break;

					case 3: // 单字节低位
						AddressController.WriteWORDL(vp, (byte)numValue);
						break;

					case 4: // 64位整数
						AddressController.WriteInt64(vp, (long)numValue);
						break;

					case 5: // 32位浮点
						AddressController.WriteFloat(vp, (float)numValue);
						break;

					// An unknown VP_Mode is written as a 32-bit integer. On the read side,
					// ReadDataInputValue returns "0" for the same modes.
					default:
						// 默认按32位整数处理
						AddressController.WriteInt32(vp, (int)numValue);
						break;
				}
			}
			catch (Exception)
			{
				// 忽略写入错误
			}
		}

		/// <summary>
		/// Cuts the text to maxLen characters before encoding, then resizes the bytes to exactly
		/// maxLen × bytes-per-character. Short text is padded with zero bytes, and long encodings
		/// are cut by bytes. For example, "AB" in mode 0 with maxLen 4 gives 41 42 00 00.
		/// </summary>
		private byte[] EncodeText(string text, ushort encodeMode, int maxLen)
		{
			if (string.IsNullOrEmpty(text)) text = "";
			if (text.Length > maxLen)
				text = text.Substring(0, maxLen);

			byte[] bytes = null;

			// Makes the code-page encodings such as GB2312, GBK, BIG5 and Shift-JIS available to
			// Encoding.GetEncoding.
			System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

			switch (encodeMode)
			{
				case 0: // ASCII
					bytes = Encoding.Default.GetBytes(text);
					break;
				case 1: // GB2312
					bytes = Encoding.GetEncoding("GB2312").GetBytes(text);
					break;
				case 2: // GBK
					bytes = Encoding.GetEncoding("GBK").GetBytes(text);
					break;
				case 3: // BIG5
					bytes = Encoding.GetEncoding("BIG5").GetBytes(text);
					break;
				case 4: // SJIS
					bytes = Encoding.GetEncoding("Shift-JIS").GetBytes(text);
					break;
				// Mode 5 is stored high byte first: UTF-16 little-endian bytes have each pair
				// swapped, so "A" (41 00) becomes 00 41.
				case 5: // UNICODE BE → 先LE再交换
					bytes = Encoding.Unicode.GetBytes(text);
					for (int i = 0; i < bytes.Length; i += 2)
					{
						byte tmp = bytes[i];
						bytes[i] = bytes[i + 1];
						bytes[i + 1] = tmp;
					}
					break;
			}

			int bytesPerChar = (encodeMode == 0) ? 1 : 2;
			int fieldByteCount = maxLen * bytesPerChar;
			Array.Resize(ref bytes, fieldByteCount);

			return bytes;
		}

		/// <summary>
		/// Reverses EncodeText. Mode 5 byte pairs are swapped back in place in the array that was
		/// passed in. The text ends at the first terminator: a single 00 byte in mode 0, or an
		/// aligned 00 00 or FF FF pair in the two-byte modes. Any exception gives "".
		/// </summary>
		private string DecodeText(byte[] data, ushort encodeMode)
		{
			if (data == null || data.Length == 0) return "";

			try
			{
				System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

				Encoding encoding = null;

				switch (encodeMode)
				{
					case 0:
						encoding = Encoding.Default;
						break; // ASCII
					case 1:
						encoding = Encoding.GetEncoding("GB2312");
						break;
					case 2:
						encoding = Encoding.GetEncoding("GBK");
						break;
					case 3:
						encoding = Encoding.GetEncoding("BIG5");
						break;
					case 4:
						encoding = Encoding.GetEncoding("Shift-JIS");
						break;
					case 5: // Unicode BE → 先交换再读取
						for (int i = 0; i < data.Length; i += 2)
						{
							if (i + 1 < data.Length)
							{
								byte tmp = data[i];
								data[i] = data[i + 1];
								data[i + 1] = tmp;
							}
						}
						encoding = Encoding.Unicode;
						break;
				}

				// 对于多字节编码，查找第一个双字节终止符
				int bytesPerChar = (encodeMode == 0) ? 1 : 2;
				int validLength = 0;

				if (bytesPerChar == 1)
				{
					// 单字节编码：直接查找 \x00 终止符
					validLength = 0;
					for (; validLength < data.Length; validLength++)
					{
						if (data[validLength] == 0) break;
					}
				}
				else
				{
					// 双字节编码：查找 \x0000 或 \xFFFF
					validLength = 0;
					// Steps two bytes at a time and stops before a lone trailing byte. For mode 5,
					// the field 00 41 00 42 00 00 becomes 41 00 42 00 00 00 after the swap, the
					// terminator is found at 4, and the result is "AB".
					for (; validLength < data.Length - 1; validLength += 2)
					{
						if ((data[validLength] == 0 && data[validLength + 1] == 0) ||
							(data[validLength] == 0xFF && data[validLength + 1] == 0xFF))
						{
							break;
						}
					}
				}

				return encoding.GetString(data, 0, validLength);
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Field length in characters. Numeric input uses NUM_I + NUM_F + 1, so 5 and 2 give 8;
		/// text input uses Len_Text.
		/// </summary>
		private int MaxInputLen()
		{
			if (this.Attr.Extends.Input_Type == 0)  // 数据输入
			{
				return this.Attr.Extends.NUM_I + this.Attr.Extends.NUM_F + 1;
			}
			else  // 文本输入
			{
				return this.Attr.Extends.Len_Text;
			}
		}

		public override int DrawBackground(DrawingContext dc)
		{
			return 0;
		}

		/// <summary>
		/// Reports Input_Type as the widget's return mode: 0 numeric, 1 and 2 text.
		/// </summary>
		public override int ReturnMode()
		{
			return this.Attr.Extends.Input_Type;
		}

		public override int CalculateAddrLen()
		{
			// Fixed address length of 0x7F for every input type.
			return 0x7F;
		}

		/// <summary>
		/// Adds one touch command per widget, chosen by Input_Type. Any other Input_Type adds
		/// nothing but still returns 0.
		/// </summary>
		public override int Generate(int pageId, FileBuildTools buildTools)
		{
			if (this.Attr.Extends.Input_Type == 0)
			{
				return this.GenerateDataInput(pageId, buildTools);
			}
			else if (this.Attr.Extends.Input_Type == 1)
			{
				return this.GenerateASCIIInput(pageId, buildTools);
			}
			else if (this.Attr.Extends.Input_Type == 2)
			{
				return this.GenerateGBKInput(pageId, buildTools);
			}

			return 0;
		}

		/// <summary>
		/// Numeric-input layout. Without a key code, the touch rectangle is the widget geometry.
		/// With Use_Keying_KV, the rectangle holds key codes instead: Keying_KV 5 gives Xs 0xFF04,
		/// Ys 0, Xe 0xFF05, Ye 1. With Use_Voice_ID, the voice id sits above bit 10 of the page id,
		/// so voice 2 on page 3 gives 0x0803. Auto_Up picks TPCode 0xFD00 or 0xFE00.
		/// </summary>
		private int GenerateDataInput(int pageId, FileBuildTools buildTools)
		{
			// 单行文本输入（数据输入）
			TouchCommand t1 = new TouchCommand()
			{
				PageId = (ushort)(this.Attr.Extends.Use_Voice_ID == 0 ? pageId : (this.Attr.Extends.Voice_ID << 10 | pageId)),
				Xs = (int)(this.Attr.Extends.Use_Keying_KV == 0 ? Geometry.X : 0xFF00 | (this.Attr.Extends.Keying_KV - 1)),
				Ys = (int)(this.Attr.Extends.Use_Keying_KV == 0 ? Geometry.Y : 0x00),
				Xe = (int)(this.Attr.Extends.Use_Keying_KV == 0 ? Geometry.Right : 0xFF00 | (this.Attr.Extends.Keying_KV)),
				Ye = (int)(this.Attr.Extends.Use_Keying_KV == 0 ? Geometry.Bottom : 0x01),
				NextPage = (UInt16)(0xFF00),
				PicOn = (UInt16)(0xFF00),
				TPCode = (UInt16)((this.Attr.Extends.Auto_Up == 0) ? 0xFD00 : 0xFE00),
				TPFun = new byte[48],
			};

			// Offsets 0, 16 and 32 hold 0xFE and start the three 16-byte rows of the 48-byte
			// block; multi-byte values are written through ByteArrayHelper at the offsets given.
			ByteArrayHelper.WriteByte(ref t1.TPFun, 0, (byte)0xFE);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 1, this.Attr.Extends.VP);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 3, (byte)this.Attr.Extends.VP_Mode);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 4, (byte)this.Attr.Extends.NUM_I);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 5, (byte)this.Attr.Extends.NUM_F);

			// Offsets 6 and 8 hold the scaled X from Scan0_Area_XE and the scaled Y from
			// Scan0_Area_YS.
			ushort scan1_area_xs = (ushort)Math.Round(this.Attr.Extends.Scan0_Area_XE * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
			ushort scan1_area_ys = (ushort)Math.Round(this.Attr.Extends.Scan0_Area_YS * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));

			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 6, scan1_area_xs);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 8, scan1_area_ys);

			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 10, this.Attr.Extends.Color1);

			ByteArrayHelper.WriteByte(ref t1.TPFun, 12, (byte)this.Attr.Extends.Font_ID);
			// Records that the byte at offset 12, with mask 0xFF, holds font id Font_ID, next to
			// the written value.
			t1.FileIdRecords.Add(new FileIdRecord(FileIdType.FileType_Font, 12, 0xFF, this.Attr.Extends.Font_ID));

			ByteArrayHelper.WriteByte(ref t1.TPFun, 13, (byte)this.Attr.Extends.Font_Hor);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 14, (byte)this.Attr.Extends.Color2);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 15, (byte)this.Attr.Extends.Display_Mode);

			ByteArrayHelper.WriteByte(ref t1.TPFun, 16, 0xFE);

            byte kb_source_temp = (byte)this.Attr.Extends.KB_Source;
            // Keyboard source 2 is stored as 0x0F in this layout, and only then is PIC_KB
            // registered as a picture id at offset 18.
            if (kb_source_temp == 2) { kb_source_temp = 0xF; }
            ByteArrayHelper.WriteByte(ref t1.TPFun, 17, kb_source_temp);


            ByteArrayHelper.WriteUInt16(ref t1.TPFun, 18, (ushort)this.Attr.Extends.PIC_KB);

			if (kb_source_temp == 0xF)
			{
				t1.FileIdRecords.Add(new FileIdRecord(FileIdType.FileType_Picture, 18, 0xFFFF, this.Attr.Extends.PIC_KB));
			}

			ushort area_kb_xs = (ushort)Math.Round(this.Attr.Extends.Area_KB_XS * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
			ushort area_kb_ys = (ushort)Math.Round(this.Attr.Extends.Area_KB_YS * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));
			ushort area_kb_xe = (ushort)Math.Round(this.Attr.Extends.Area_KB_XE * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
			ushort area_kb_ye = (ushort)Math.Round(this.Attr.Extends.Area_KB_YE * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));

			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 20, area_kb_xs);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 22, area_kb_ys);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 24, area_kb_xe);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 26, area_kb_ye);

			ushort kb_diaplayx = (ushort)Math.Round(this.Attr.Extends.KB_DisplayX * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
			ushort kb_diaplayy = (ushort)Math.Round(this.Attr.Extends.KB_DisplayY * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));

			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 28, kb_diaplayx);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 30, kb_diaplayy);

			ByteArrayHelper.WriteByte(ref t1.TPFun, 32, 0xFE);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 33, (byte)this.Attr.Extends.Limits_En);
			// The limits are cast to 32-bit unsigned, so a negative V_Min keeps its
			// two's-complement bits.
			ByteArrayHelper.WriteUInt32(ref t1.TPFun, 34, (uint)this.Attr.Extends.V_Min);
			ByteArrayHelper.WriteUInt32(ref t1.TPFun, 38, (uint)this.Attr.Extends.V_Max);
			// Return_Set of 0 writes 0x00 and any other value writes 0x5A; Return_VP and
			// Return_Data follow at 43 and 45.
			ByteArrayHelper.WriteByte(ref t1.TPFun, 42, (byte)(this.Attr.Extends.Return_Set == 0 ? 0x00 : 0x5A));
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 43, (ushort)this.Attr.Extends.Return_VP);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 45, (ushort)this.Attr.Extends.Return_Data);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 47, (byte)this.Attr.Extends.Filter_Set);

			buildTools.TouchConfigBuilder.Add(t1);
			return 0;
		}

		/// <summary>
		/// Text layout for Input_Type 1. Page id, rectangle and key code work as in
		/// GenerateDataInput, but TPCode is 0xFD06 or 0xFE06. KB_Source is stored unchanged and no
		/// picture id is registered.
		/// </summary>
		private int GenerateASCIIInput(int pageId, FileBuildTools buildTools)
		{
			// 文本输入（ASCII）
			TouchCommand t1 = new TouchCommand()
			{
				PageId = (ushort)(this.Attr.Extends.Use_Voice_ID == 0 ? pageId : (this.Attr.Extends.Voice_ID << 10 | pageId)),
				Xs = (int)(this.Attr.Extends.Use_Keying_KV == 0 ? Geometry.X : 0xFF00 | (this.Attr.Extends.Keying_KV - 1)),
				Ys = (int)(this.Attr.Extends.Use_Keying_KV == 0 ? Geometry.Y : 0x00),
				Xe = (int)(this.Attr.Extends.Use_Keying_KV == 0 ? Geometry.Right : 0xFF00 | (this.Attr.Extends.Keying_KV)),
				Ye = (int)(this.Attr.Extends.Use_Keying_KV == 0 ? Geometry.Bottom : 0x01),
				NextPage = (UInt16)(0xFF00),
				PicOn = (UInt16)(0xFF00),
				TPCode = (UInt16)((this.Attr.Extends.Auto_Up == 0) ? 0xFD06 : 0xFE06),
				TPFun = new byte[48],
			};

			ByteArrayHelper.WriteByte(ref t1.TPFun, 0, (byte)0xFE);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 1, this.Attr.Extends.VP);

			ByteArrayHelper.WriteByte(ref t1.TPFun, 3, (byte)this.Attr.Extends.Len_Text);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 4, (byte)this.Attr.Extends.Scan_Mode);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 5, (byte)this.Attr.Extends.Font_ID);
			// Font id at offset 5 is registered with mask 0xFF so the build can track the font
			// file.
			t1.FileIdRecords.Add(new FileIdRecord(FileIdType.FileType_Font, 5, 0xFF, this.Attr.Extends.Font_ID));

			ByteArrayHelper.WriteByte(ref t1.TPFun, 6, (byte)this.Attr.Extends.Font_Hor);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 7, (byte)this.Attr.Extends.Font_Ver);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 8, (byte)this.Attr.Extends.Color2);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 9, this.Attr.Extends.Color1);

			ushort scan0_area_xs = (ushort)Math.Round(this.Attr.Extends.Scan0_Area_XS * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
			ushort scan0_area_ys = (ushort)Math.Round(this.Attr.Extends.Scan0_Area_YS * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));

			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 11, scan0_area_xs);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 13, scan0_area_ys);

			// Return_Mode of 0 writes 0x00 and any other value writes 0x55.
			ByteArrayHelper.WriteByte(ref t1.TPFun, 15, (byte)(this.Attr.Extends.Return_Mode == 0 ? 0x00 : 0x55));

			ByteArrayHelper.WriteByte(ref t1.TPFun, 16, 0xFE);


			ushort scan0_area_xe = (ushort)Math.Round(this.Attr.Extends.Scan0_Area_XE * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
			ushort scan0_area_ye = (ushort)Math.Round(this.Attr.Extends.Scan0_Area_YE * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));

			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 17, scan0_area_xe);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 19, scan0_area_ye);

			ByteArrayHelper.WriteByte(ref t1.TPFun, 21, (byte)this.Attr.Extends.KB_Source);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 22, (ushort)this.Attr.Extends.PIC_KB);

			ushort area_kb_xs = (ushort)Math.Round(this.Attr.Extends.Area_KB_XS * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
			ushort area_kb_ys = (ushort)Math.Round(this.Attr.Extends.Area_KB_YS * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));
			ushort area_kb_xe = (ushort)Math.Round(this.Attr.Extends.Area_KB_XE * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
			ushort area_kb_ye = (ushort)Math.Round(this.Attr.Extends.Area_KB_YE * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));

			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 24, area_kb_xs);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 26, area_kb_ys);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 28, area_kb_xe);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 30, area_kb_ye);

			ByteArrayHelper.WriteByte(ref t1.TPFun, 32, 0xFE);

			ushort kb_diaplayx = (ushort)Math.Round(this.Attr.Extends.KB_DisplayX * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
			ushort kb_diaplayy = (ushort)Math.Round(this.Attr.Extends.KB_DisplayY * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));

			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 33, kb_diaplayx);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 35, kb_diaplayy);

			ByteArrayHelper.WriteByte(ref t1.TPFun, 37, (byte)this.Attr.Extends.Display_Mode);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 38, (byte)this.Attr.Extends.Filter_Set);

			// Bytes 39 to 47 are set to zero as the tail of the block.
			for (int i = 0; i < 9; i++)
			{
				ByteArrayHelper.WriteByte(ref t1.TPFun, 39 + i, 0x00);
			}

			buildTools.TouchConfigBuilder.Add(t1);
			return 0;
		}

		/// <summary>
		/// Text layout for Input_Type 2. It uses the same TPCode values as the ASCII layout, but
		/// packs the fields differently. Font_ID appears twice, at 5 and 6, each registered as a
		/// font. Font_Hor is written at 7 and 8, and Color1 at 10 and 12.
		/// </summary>
		private int GenerateGBKInput(int pageId, FileBuildTools buildTools)
		{
			// 文本输入（GBK）
			TouchCommand t1 = new TouchCommand()
			{
				PageId = (ushort)(this.Attr.Extends.Use_Voice_ID == 0 ? pageId : (this.Attr.Extends.Voice_ID << 10 | pageId)),
				Xs = (int)(this.Attr.Extends.Use_Keying_KV == 0 ? Geometry.X : 0xFF00 | (this.Attr.Extends.Keying_KV - 1)),
				Ys = (int)(this.Attr.Extends.Use_Keying_KV == 0 ? Geometry.Y : 0x00),
				Xe = (int)(this.Attr.Extends.Use_Keying_KV == 0 ? Geometry.Right : 0xFF00 | (this.Attr.Extends.Keying_KV)),
				Ye = (int)(this.Attr.Extends.Use_Keying_KV == 0 ? Geometry.Bottom : 0x01),
				NextPage = (UInt16)(0xFF00),
				PicOn = (UInt16)(0xFF00),
				TPCode = (UInt16)((this.Attr.Extends.Auto_Up == 0) ? 0xFD06 : 0xFE06),
				TPFun = new byte[48],
			};

			ByteArrayHelper.WriteByte(ref t1.TPFun, 0, (byte)0xFE);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 1, this.Attr.Extends.VP);

			ByteArrayHelper.WriteByte(ref t1.TPFun, 3, (byte)this.Attr.Extends.Len_Text);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 4, (byte)this.Attr.Extends.Scan_Mode);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 5, (byte)this.Attr.Extends.Font_ID);
			t1.FileIdRecords.Add(new FileIdRecord(FileIdType.FileType_Font, 5, 0xFF, this.Attr.Extends.Font_ID));

			ByteArrayHelper.WriteByte(ref t1.TPFun, 6, (byte)this.Attr.Extends.Font_ID);
			t1.FileIdRecords.Add(new FileIdRecord(FileIdType.FileType_Font, 6, 0xFF, this.Attr.Extends.Font_ID));

			ByteArrayHelper.WriteByte(ref t1.TPFun, 7, (byte)this.Attr.Extends.Font_Hor);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 8, (byte)this.Attr.Extends.Font_Hor);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 9, (byte)this.Attr.Extends.Color2);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 10, this.Attr.Extends.Color1);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 12, this.Attr.Extends.Color1);

			ByteArrayHelper.WriteByte(ref t1.TPFun, 14, (byte)this.Attr.Extends.Display_Mode);
			// Return_Mode of 0 writes 0xAA and any other value writes 0xFF.
			ByteArrayHelper.WriteByte(ref t1.TPFun, 15, (byte)(this.Attr.Extends.Return_Mode == 0 ? 0xAA : 0xFF));

			ByteArrayHelper.WriteByte(ref t1.TPFun, 16, 0xFE);

			ushort scan0_area_xs = (ushort)Math.Round(this.Attr.Extends.Scan0_Area_XS * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
			ushort scan0_area_ys = (ushort)Math.Round(this.Attr.Extends.Scan0_Area_YS * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));

			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 17, scan0_area_xs);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 19, scan0_area_ys);

			ushort scan0_area_xe = (ushort)Math.Round(this.Attr.Extends.Scan0_Area_XE * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
			ushort scan0_area_ye = (ushort)Math.Round(this.Attr.Extends.Scan0_Area_YE * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));

			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 21, scan0_area_xe);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 23, scan0_area_ye);

			// Only the start corner of the Scan1 area is written, at offsets 25 and 27.
			ushort scan1_area_xs = (ushort)Math.Round(this.Attr.Extends.Scan1_Area_XS * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
			ushort scan1_area_ys = (ushort)Math.Round(this.Attr.Extends.Scan1_Area_YS * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));

			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 25, scan1_area_xs);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 27, scan1_area_ys);

			// Offsets 29 and 30 are fixed at 0x14 and 0x00. KB_Source at 31 is stored unchanged,
			// so source 2 is not turned into 0x0F here.
			ByteArrayHelper.WriteByte(ref t1.TPFun, 29, 0x14);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 30, 0x00);
			ByteArrayHelper.WriteByte(ref t1.TPFun, 31, (byte)this.Attr.Extends.KB_Source);
			// Unlike the other two layouts, the third row's 0xFE marker sits at offset 32 with
			// PIC_KB after it at 33.
			ByteArrayHelper.WriteByte(ref t1.TPFun, 32, (byte)0xFE);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 33, (ushort)this.Attr.Extends.PIC_KB);

			ushort area_kb_xs = (ushort)Math.Round(this.Attr.Extends.Area_KB_XS * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
			ushort area_kb_ys = (ushort)Math.Round(this.Attr.Extends.Area_KB_YS * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));
			ushort area_kb_xe = (ushort)Math.Round(this.Attr.Extends.Area_KB_XE * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
			ushort area_kb_ye = (ushort)Math.Round(this.Attr.Extends.Area_KB_YE * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));

			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 35, area_kb_xs);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 37, area_kb_ys);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 39, area_kb_xe);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 41, area_kb_ye);

			ushort kb_diaplayx = (ushort)Math.Round(this.Attr.Extends.KB_DisplayX * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_HORIZENTAL, 0));
			ushort kb_diaplayy = (ushort)Math.Round(this.Attr.Extends.KB_DisplayY * (double)GlobalParameters.GetIntParam(GlobalParamType.GlobalParamType_VERTICAL, 0));

			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 43, kb_diaplayx);
			ByteArrayHelper.WriteUInt16(ref t1.TPFun, 45, kb_diaplayy);

			// The final byte at offset 47 is fixed at 2.
			ByteArrayHelper.WriteByte(ref t1.TPFun, 47, 2);

			buildTools.TouchConfigBuilder.Add(t1);
			return 0;
		}
	}
}
