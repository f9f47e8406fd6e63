/*
 * Runs a loopback test on a USB logic analyzer through PlogiLib.dll, all from one button click on
 * the UI thread. The click handler checks the library version, opens the device and calls
 * DownLoad. It then reads the module, page and unit properties into the three marshalled structs
 * and sets up the analyzer and generator modules. Next it sends a pattern, captures for about two
 * seconds of blocking sleeps and prints where the captured samples change. Each stage runs only if
 * every earlier stage returned zero, and results or hex error codes are appended to the text box.
 */
using System;
using System.Runtime.InteropServices; //DllImport

namespace PlogiSample
{
	/// <summary>
	/// MainForm の概要の説明です。
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.TextBox textBox;
		/// <summary>
		/// Nothing here assigns it, so it stays null and Dispose skips it.
		/// </summary>
		private System.ComponentModel.Container components = null;

        /// <summary>
        /// 構造体の定義
        /// </summary>
        public struct ModulePropertySet
        {
            /// <summary>
            /// ByValArray with SizeConst 16 lays each array out inline as exactly 16 elements; the
            /// code indexes them by module number, as in Version[ModuleNo[4]].
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] 
            public int[] PropertyCode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] 
            public int[] Version;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] 
            public int[] Revision;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] 
            public int[] AnaOrGen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] 
            public int[] MdDataCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] 
            public int[] MdCHCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] 
            public bool[] DoubleClock;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] 
            public bool[] SDRAM;
        }

        /// <summary>
        /// Per-page data with 8 slots each; ModuleNo maps a page index to the module number that
        /// SendCommand and ReceiveData take.
        /// </summary>
        public struct PagePropertySet
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] 
            public int[] ModuleNo;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] 
            public int[] CHCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] 
            public int[] DataCount;
        }

        /// <summary>
        /// Module counts filled by CheckProperty; they set how many ModuleNo slots the set-up loops
        /// walk.
        /// </summary>
        public struct PlogiPropertySet
        {
            public int AnaModuleCnt;
            public int GenModuleCnt;
        }

        /// <summary>
        /// DLL定義
        /// </summary>
        [DllImport("PlogiLib.dll")]
        private static extern void USB_RegisterWinDriver();

        /// <summary>
        /// The handler treats a return of 0 as success; the out value is the product ID passed to
        /// later calls.
        /// </summary>
        [DllImport("PlogiLib.dll")]
        private static extern int OpenUSB(out int USBProductID);

        [DllImport("PlogiLib.dll")]
        private static extern void USB_Close();

        [DllImport("PlogiLib.dll")]
        private static extern int SendCommand(int ModuleNo, int Command, int PrmCount, int[] Parameter);
 
        [DllImport("PlogiLib.dll")]
        private static extern int ReceiveData(int ModuleNo, int Command, int USBRCount, int[] RData); 

        [DllImport("PlogiLib.dll")]
        private static extern int GetLibVersion();

        [DllImport("PlogiLib.dll")]
        private static extern int CheckProperty(int USBProductID, out ModulePropertySet ModuleProperty, out PagePropertySet PageProperty, out PlogiPropertySet PlogiProperty);

        [DllImport("PlogiLib.dll")]
        private static extern int DownLoad(int USBProductID, int HardInfo0, String  Mode, String ExePath);

        /// <summary>
        /// Takes both property structs by ref, so they must already hold CheckProperty's results;
        /// captured samples are written into DataArray.
        /// </summary>
        [DllImport("PlogiLib.dll")]
        private static extern int ReadLogiData(int Page, int USBProductID, int HardInfo0, int Status0, String Mode, ref ModulePropertySet ModuleProperty, ref PagePropertySet PageProperty, byte[, ,] DataArray);
        
        [DllImport("PlogiLib.dll")]
        private static extern int SendGenData(int Page, int HardInfo0, ref PagePropertySet PageProperty, byte[, ,] DataArray);


		public MainForm()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.button1 = new System.Windows.Forms.Button();
			this.textBox = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(160, 224);
			this.button1.Name = "button1";
			this.button1.TabIndex = 0;
			this.button1.Text = "折返しテスト";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// textBox
			// 
			this.textBox.Location = new System.Drawing.Point(16, 16);
			this.textBox.Multiline = true;
			this.textBox.Name = "textBox";
			this.textBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBox.Size = new System.Drawing.Size(368, 192);
			this.textBox.TabIndex = 1;
			this.textBox.Text = "";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(400, 269);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.textBox,
																		  this.button1});
			this.Name = "MainForm";
			this.Text = "ポケットロジアナサンプル";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main() 
		{
			System.Windows.Forms.Application.Run(new MainForm());
		}

		/// <summary>
		/// Performs the whole test in one blocking call, so the form does not respond except during
		/// the DoEvents calls.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)
		{
			int k, l, m, n;
			int[] HardInfo, Parameter, RData;
            String Mode;
            ModulePropertySet ModuleProperty = new ModulePropertySet();
            PagePropertySet PageProperty = new PagePropertySet();
            PlogiPropertySet PlogiProperty = new PlogiPropertySet();
            // 8 × 32 × 262144 bytes, about 64 MiB, allocated on every click; the first index
            // matches the Page argument of SendGenData and ReadLogiData.
            byte[, ,] GenData = new byte[8,32,262144];

			HardInfo = new int[2];
			Parameter = new int[2];
			RData = new int[2];

			Mode = "折返しテスト";
			PlogiProperty.AnaModuleCnt = 0;
			PlogiProperty.GenModuleCnt = 0;

			// On a mismatch only the message is shown; the driver is not registered and USB_Close
			// is not called.
			if (GetLibVersion() != 1104)
				textBox.Text = textBox.Text + "DLLのバージョンが4.50ではありません。\r\n";
			else 
            {

                //'ドライバのOpen
                USB_RegisterWinDriver();

                //'ポケットロジアナのOpen
                m = OpenUSB(out n);
                // m stays the gate for every later stage; USB_Close at the end runs whether or not
                // the open succeeded.
                if (m == 0)
                {
                    textBox.Text = textBox.Text + "USBProductID=" + n.ToString() + "\r\n";
                }
                else
                {
                    // X3 pads the code to at least three hex digits, so 31 prints as 01F.
                    textBox.Text = textBox.Text + "USBErrorNo=" + m.ToString("X3") + "\r\n";
                }

                //'ダウンロード
                l = 0;
                if (m == 0)
                {
                    // HardInfo is read before DownLoad because HardInfo[0] is passed to DownLoad,
                    // SendGenData and ReadLogiData.
                    ReceiveData(0, 225, 8, HardInfo);
                    textBox.Text = textBox.Text + "HardInfo[1]=" + HardInfo[1].ToString("X8") + "\r\n";
                    textBox.Text = textBox.Text + "HardInfo[0]=" + HardInfo[0].ToString("X8") + "\r\n";
                    textBox.Text = textBox.Text + "ダウンロード中です。\r\n";
                    // Lets the text box repaint before DownLoad blocks the UI thread.
                    System.Windows.Forms.Application.DoEvents();
                    // The library gets the working directory with a trailing backslash added.
                    l = DownLoad(n, HardInfo[0], Mode, System.IO.Directory.GetCurrentDirectory() + "\\");
                    if (l == 0)
                    {
                        textBox.Text = textBox.Text + "ダウンロードが終了しました。\r\n";
                    }
                    else
                    {
                        textBox.Text = textBox.Text + "DownLoadErrorNo=" + l.ToString("X3") + "\r\n";
                    }
                }

                //'プロパティの取得
                k = 0;
                // The non-short-circuit & evaluates both comparisons, which have no side effects,
                // so the result equals &&.
                if (m == 0 & l == 0)
                {
                    System.Threading.Thread.Sleep(1);
                    SendCommand(0, 224, 0, Parameter);
                    // Overwrites all three structs, including the zeroed PlogiProperty set
                    // earlier; on failure k keeps the later stages from running.
                    k = CheckProperty(n, out ModuleProperty, out PageProperty, out PlogiProperty);
                    if (k == 0)
                    {
                        // Only these three fields are shown as a check that the property read
                        // worked.
                        textBox.Text = textBox.Text + "PropertyCode[8]=" + ModuleProperty.PropertyCode[8].ToString("X8") + "\r\n";
                        textBox.Text = textBox.Text + "DataCount[0]=" + PageProperty.DataCount[0].ToString() + "\r\n";
                        textBox.Text = textBox.Text + "AnaModuleCnt=" + PlogiProperty.AnaModuleCnt.ToString() + "\r\n";
                    }
                    else
                    {
                        textBox.Text = textBox.Text + "PropertyErrorNo=" + k.ToString("X3") + "\r\n";
                    }
                }

                // From here l and k are reused as loop counters, since their error values were
                // already tested.
                if (m == 0 & l == 0 & k == 0)
                {
                    //'リザルトコードの初期化
                    if (n == 8)
                    {
                        Parameter[0] = 0;
                        Parameter[1] = 0;
                        SendCommand(8, 65, 8, Parameter);
                    }

                    //'アナモジュールの初期化
                    if (PlogiProperty.AnaModuleCnt != 0)
                    {
                        Parameter[1] = 0;
                        // Analyzer modules are taken from ModuleNo slots 0 up to AnaModuleCnt − 1;
                        // each gets the same seven commands, 33 to 39.
                        for (l = 0; l < PlogiProperty.AnaModuleCnt; l++)
                        {
                            Parameter[0] = 128;
                            SendCommand(PageProperty.ModuleNo[l], 33, 8, Parameter);    //DCCT
                            Parameter[0] = 1;
                            SendCommand(PageProperty.ModuleNo[l], 34, 8, Parameter);
                            Parameter[0] = 0;
                            SendCommand(PageProperty.ModuleNo[l], 35, 8, Parameter);
                            Parameter[0] = 0;
                            SendCommand(PageProperty.ModuleNo[l], 36, 8, Parameter);
                            Parameter[0] = 0;
                            SendCommand(PageProperty.ModuleNo[l], 37, 8, Parameter);
                            Parameter[0] = 0;
                            SendCommand(PageProperty.ModuleNo[l], 38, 8, Parameter);
                            Parameter[0] = 0;
                            SendCommand(PageProperty.ModuleNo[l], 39, 8, Parameter);
                        }
                    }

                    //'信号発生モジュールの初期化
                    if (PlogiProperty.GenModuleCnt != 0)
                    {
                        Parameter[1] = 0;
                        // Generator modules are taken from ModuleNo slot 4 onward, one slot per
                        // generator module.
                        for (l = 4; l < 4 + PlogiProperty.GenModuleCnt; l++)
                        {
                            Parameter[0] = 113; //'+Sclk(0)+LsbFirst+NormalMode
                            SendCommand(PageProperty.ModuleNo[l], 161, 8, Parameter);
                            Parameter[0] = 8;
                            SendCommand(PageProperty.ModuleNo[l], 160, 8, Parameter);
                            Parameter[0] = 0;
                            SendCommand(PageProperty.ModuleNo[l], 163, 8, Parameter);
                        }
                    }

                    //'信号発生データを作る
                    for (k = 0; k < PageProperty.DataCount[4]; k++) GenData[4, 0, k] = 0;
                    // Sets samples 0 to 2 of row 0 on page 4 to 1, 0, 1 and sample 1 of row 1 to
                    // 1; the loop above clears the first DataCount[4] samples of row 0.
                    GenData[4, 0, 0] = 1;
                    GenData[4, 0, 1] = 0;
                    GenData[4, 0, 2] = 1;
                    GenData[4, 1, 1] = 1;//SDRAMを使う場合は不要

                    //'SDRAMに信号発生データを転送
                    textBox.Text = textBox.Text + "信号発生データ転送中です。\r\n";
                    System.Windows.Forms.Application.DoEvents();
                    // Page 4 is the page whose ModuleNo entry receives every following generator
                    // command.
                    SendGenData(4, HardInfo[0], ref PageProperty, GenData);

                    //'MossというNullコマンドを送る
                    SendCommand(PageProperty.ModuleNo[4], 164, 0, Parameter);

                    //'16回リセットをかける
                    for (k = 1; k <= 16; k++) SendCommand(PageProperty.ModuleNo[4], 165, 0, Parameter);

                    //'200MHz対応モジュール用のレジスタ設定
                    if (ModuleProperty.Version[PageProperty.ModuleNo[4]] == 4 & ModuleProperty.Revision[PageProperty.ModuleNo[4]] == 4)
                    {
                        // Sent only when the page-4 module reports version 4 and revision 4.
                        Parameter[0] = 0; //'ClockPhaseAdj
                        Parameter[1] = 0;
                        SendCommand(PageProperty.ModuleNo[4], 167, 8, Parameter);
                        Parameter[0] = 7;//'ClockMaskInt
                        Parameter[1] = 0;
                        SendCommand(PageProperty.ModuleNo[4], 168, 8, Parameter);
                    }

                    //'MossというNullコマンドを送る
                    SendCommand(PageProperty.ModuleNo[4], 164, 0, Parameter);

                    //'信号発生開始
                    textBox.Text = textBox.Text + "信号発生中です。\r\n";
                    SendCommand(PageProperty.ModuleNo[4], 144, 0, Parameter);

                    //'ロジアナ開始
                    SendCommand(PageProperty.ModuleNo[0], 16, 0, Parameter);
                    // The capture runs for this one second between the start and stop commands,
                    // blocking the UI thread.
                    System.Threading.Thread.Sleep(1000);

                    //'ロジアナ停止
                    SendCommand(PageProperty.ModuleNo[0], 40, 0, Parameter);
                    System.Threading.Thread.Sleep(1000);

                    //'ステータスの取得
                    if (n >= 6 & n <= 9 & PageProperty.ModuleNo[0] >= 8)
                        ReceiveData(PageProperty.ModuleNo[0], 48, 4, RData);
                    else
                        ReceiveData(PageProperty.ModuleNo[0], 48, 8, RData);

                    //'ロジアナデータの取得
                    if ((RData[0] & 1) == 0)
                    {
                        // Data is read only when bit 0 of the first status word is clear;
                        // otherwise nothing more is printed.
                        textBox.Text = textBox.Text + "ロジアナデータ転送中です。\r\n";
                        System.Windows.Forms.Application.DoEvents();
                        // Captured data overwrites GenData, reusing the generator buffer; page 0
                        // is read.
                        ReadLogiData(0, n, HardInfo[0], RData[0], Mode, ref ModuleProperty, ref PageProperty, GenData);
                        // Compares each sample with the next for k from 0 to 199, so indexes up to
                        // 200 are read; each change prints both samples, e.g. 1 then 0 at k = 0
                        // prints [0]=1 and [1]=0.
                        for (k = 0; k < 200; k++)
                        {
                            if (GenData[0, 0, k] != GenData[0, 0, k + 1])
                            {
                                textBox.Text = textBox.Text + "DataArray[0, 0, " + k.ToString() + "]=" + GenData[0, 0, k].ToString() + "\r\n";
                                textBox.Text = textBox.Text + "DataArray[0, 0, " + (k + 1).ToString() + "]=" + GenData[0, 0, k + 1].ToString() + "\r\n";
                            }
                        }
                    }
                }

                //'アンロード
                USB_Close();
            }
		}
	}
}
