/*
 * A Windows Forms window that works with a USB-attached navigator in three ways: it reads location
 * points into a CSV file, writes course data to flash, and replaces the firmware. Each button
 * handler calls ConnectRefDev, which opens a SyncStream and starts a background thread that pumps
 * USB reads into a FIFOStream. The handler then sets SendPort and filePath and starts a worker
 * thread that sends text commands (VER, READ, FLASH) and sends files by YMODEM through ModemBegin,
 * ModemData and ModemEnd. While a file is sent, readSendModem polls the unmanaged Ymodem state
 * that the worker updates and drives the progress bar from it. Workers touch controls only through
 * BeginInvoke of the UI delegates, and WM_DEVICECHANGE messages recheck the device so that a
 * navigator that goes away drops the connection.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.IO.Compression;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Text;
using GNNAV2;

namespace MultiportFirmwareUpdate
{
    public partial class Main : Form
    {
        private Button buttonUpdata;
        private Button buttonFwDown;
        private Button buttonGtaDown;
        private Label label11;

        private TabControl tabControl1;
        private TabPage tabPage1;
        private TabPage tabPage2;
        private TabPage tabPage3;
        private Label label16;
        private TextBox textBoxPathUp;
        private Label label15;
        private TextBox textBoxPathGta;
        private Label labelPackets;
        private Label label1;
        private TabPage tabPage4;
        private Label label3;
        private TextBox textUpLen;
        private TextBox textUpAddr;
        private Label label2;
        private TextBox textBoxGtaAddr;
        private Label label4;
        private ProgressBar progressBarData;
        private PictureBox pictureBox1;
        private Label label5;
        private Label label7;
        private Label label6;
        private Label label9;
        private Label label12;
        private Label label18;
        private LinkLabel linkLabel1;
        private LinkLabel linkLabel2;
        private Container components;

        /// <summary>
        /// State of one connection. readStream owns the opened device, stream is its read buffer,
        /// usbDevThread pumps USB reads into it and DevThread runs the current job; setting
        /// usbDevThread to null makes the pump loop stop at its next pass.
        /// </summary>
        private class RefDevRunTimePara
        {
            public string ConName;
            public SyncStream readStream;
            public Thread DevThread;
            public Thread usbDevThread;
            public FIFOStream stream;
            public RefDevRunTimePara()
            {
            }
        }
        private byte[] bootMemory;
        /// <summary>
        /// YMODEM payload size per block. ModemBlock builds frames of this plus 5 bytes (STX,
        /// number, complemented number, two CRC bytes), 1029 in all, and ModemData steps through
        /// data by this amount.
        /// </summary>
        private static int FirmwareMaxPacketLen = 1024;
        private static int PatchFirmwareMaxPacketLen = 1024;
        private static int AdditionalOffset = 2;
        private int TotalPacketNum;
        private byte[][] PresendPackets;
        private byte[][] FirmwarePackets;

        private RefDevRunTimePara refDevData;

        private string filePath;
        /// <summary>
        /// Set from the chosen file's ending: 1 for .cyfm, 2 for .yzip, 0 for anything else; any
        /// value but 2 makes ReadBytesFromStream drop a 16-byte head and GtadownThread subtract 16
        /// from the announced size.
        /// </summary>
        private int gtaType;
        /// <summary>
        /// Written by the readSendModem thread and read on the UI thread by UpdateProgress as the
        /// bar's maximum.
        /// </summary>
        private int progressMax;
        /// <summary>
        /// The previous and current results of Check_Device; CheckDeviceStatus compares them to
        /// notice a removal.
        /// </summary>
        private bool deviceExistOld;
        private bool deviceExist;
        /// <summary>
        /// True from a successful ConnectRefDev until DisconnectRevDev.
        /// </summary>
        private bool deviceCon;
        private int runing;
        private int type;
        /// <summary>
        /// True when the connected navigator reported a USB release other than 0x0110; the firmware
        /// button handler then stops before its file dialog.
        /// </summary>
        private bool FwType;
        private int Md5StartPosition;
        private byte RFfreq;
        private readonly Usb_Port UsbInterface;
        private FIFOStream SendPort;
        /// <summary>
        /// Transfer state in unmanaged memory: the worker writes total, remaining and ended, and
        /// readSendModem reads them from its own thread.
        /// </summary>
        private unsafe Ymodem* sendModem;
        private Thread ModemTrd;

        private UpdateUI UpdateProgressDelegate;
        private UpdateUI UpdatePacketDelegate;
        private UpdateB UpdateButtonDelegate;
        private UpdateE ErrorShowDelegate;
        /// <summary>
        /// Result of CheckPatchVersion; UpdataThread and GtadownThread send nothing and report an
        /// error when it is false.
        /// </summary>
        private bool patchStatus;


        private delegate void UpdateUI(int pos);
        private delegate void UpdateB(bool enable);
        private delegate void UpdateE();

        /// <summary>
        /// YMODEM control bytes: STX opens a 1024-byte block, EOT ends the file, and ACK or NAK is
        /// the navigator's answer to each frame.
        /// </summary>
        private const byte STX = 0x02, EOT = 0x04, ACK = 0x06, NAK = 0x15;

        public unsafe Main()
        {
            InitializeComponent();
            UsbInterface = new Usb_Port();
            // One Ymodem block sized by sizeof(Ymodem) serves every transfer, so the worker and
            // the progress thread share the same fields through this pointer.
            sendModem = (Ymodem*)Module1.@new((uint)sizeof(Ymodem));
            // The request that restarts the navigator in its boot loader.
            bootMemory = Encoding.ASCII.GetBytes("BOOT\r\n");
            UpdateProgressDelegate = new UpdateUI(UpdateProgress);
            UpdatePacketDelegate = new UpdateUI(UpdatePacket);
            UpdateButtonDelegate = new UpdateB(UpdateButton);
            ErrorShowDelegate = new UpdateE(ErrorShow);
            // Records whether a navigator is already attached, so that a later WM_DEVICECHANGE can
            // recognize its removal.
            CheckDeviceStatus();
        }

        /// <summary>
        /// Called from Dispose before the base form is disposed.
        /// </summary>
        private void DisposeComponents()
        {
            if (components != null)
            {
                components.Dispose();
            }
        }

        /// <summary>
        /// Designer layout with four tabs (location data, course data, firmware, version
        /// information). The hidden text boxes textUpAddr, textUpLen and textBoxGtaAddr still hold
        /// the default values that the workers place in their READ and FLASH commands.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Main));
            this.tabControl1 = new TabControl();
            this.tabPage1 = new TabPage();
            this.label9 = new Label();
            this.label15 = new Label();
            this.label3 = new Label();
            this.textBoxPathUp = new TextBox();
            this.textUpLen = new TextBox();
            this.textUpAddr = new TextBox();
            this.label2 = new Label();
            this.buttonUpdata = new Button();
            this.tabPage2 = new TabPage();
            this.label18 = new Label();
            this.linkLabel2 = new LinkLabel();
            this.label11 = new Label();
            this.label4 = new Label();
            this.label16 = new Label();
            this.textBoxGtaAddr = new TextBox();
            this.textBoxPathGta = new TextBox();
            this.label1 = new Label();
            this.labelPackets = new Label();
            this.buttonGtaDown = new Button();
            this.tabPage3 = new TabPage();
            this.label12 = new Label();
            this.buttonFwDown = new Button();
            this.tabPage4 = new TabPage();
            this.linkLabel1 = new LinkLabel();
            this.label7 = new Label();
            this.label6 = new Label();
            this.label5 = new Label();
            this.pictureBox1 = new PictureBox();
            this.progressBarData = new ProgressBar();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.tabPage4.SuspendLayout();
            ((ISupportInitialize)this.pictureBox1).BeginInit();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Controls.Add(this.tabPage4);
            this.tabControl1.Location = new Point(18, 17);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new Size(551, 210);
            this.tabControl1.SizeMode = TabSizeMode.Fixed;
            this.tabControl1.TabIndex = 0;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.label9);
            this.tabPage1.Controls.Add(this.label15);
            this.tabPage1.Controls.Add(this.label3);
            this.tabPage1.Controls.Add(this.textBoxPathUp);
            this.tabPage1.Controls.Add(this.textUpLen);
            this.tabPage1.Controls.Add(this.textUpAddr);
            this.tabPage1.Controls.Add(this.label2);
            this.tabPage1.Controls.Add(this.buttonUpdata);
            this.tabPage1.ImeMode = ImeMode.On;
            this.tabPage1.Location = new Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new Padding(3);
            this.tabPage1.Size = new Size(543, 184);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "地点データ";
            this.tabPage1.UseVisualStyleBackColor = true;
            this.tabPage1.Click += new EventHandler(this.tabPage1_Click);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new Font("MS PGothic", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label9.Location = new Point(180, 30);
            this.label9.Name = "label9";
            this.label9.Size = new Size(244, 32);
            this.label9.TabIndex = 4;
            this.label9.Text = "GOLFNAVIに保存した地点データを\r\nPCに取り込みます。\r\n";
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new Point(375, 77);
            this.label15.Name = "label15";
            this.label15.Size = new Size(77, 12);
            this.label15.TabIndex = 3;
            this.label15.Text = "PatchAddr(0x):";
            this.label15.Visible = false;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(191, 125);
            this.label3.Name = "label3";
            this.label3.Size = new Size(41, 12);
            this.label3.TabIndex = 3;
            this.label3.Text = "Length:";
            this.label3.Visible = false;
            // 
            // textBoxPathUp
            // 
            this.textBoxPathUp.Location = new Point(458, 74);
            this.textBoxPathUp.Name = "textBoxPathUp";
            this.textBoxPathUp.Size = new Size(53, 22);
            this.textBoxPathUp.TabIndex = 2;
            this.textBoxPathUp.Text = "2622d";
            this.textBoxPathUp.Visible = false;
            // 
            // textUpLen
            // 
            this.textUpLen.Location = new Point(273, 115);
            this.textUpLen.Name = "textUpLen";
            this.textUpLen.Size = new Size(53, 22);
            this.textUpLen.TabIndex = 2;
            this.textUpLen.Text = "786432";
            this.textUpLen.Visible = false;
            // 
            // textUpAddr
            // 
            this.textUpAddr.Location = new Point(273, 77);
            this.textUpAddr.Name = "textUpAddr";
            this.textUpAddr.Size = new Size(53, 22);
            this.textUpAddr.TabIndex = 2;
            this.textUpAddr.Text = "0";
            this.textUpAddr.Visible = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(191, 84);
            this.label2.Name = "label2";
            this.label2.Size = new Size(66, 12);
            this.label2.TabIndex = 1;
            this.label2.Text = "UpAddr(0x):";
            this.label2.Visible = false;
            // 
            // buttonUpdata
            // 
            this.buttonUpdata.Image = ((Image)(resources.GetObject("buttonUpdata.Image")));
            this.buttonUpdata.Location = new Point(18, 17);
            this.buttonUpdata.Name = "buttonUpdata";
            this.buttonUpdata.Size = new Size(140, 134);
            this.buttonUpdata.TabIndex = 0;
            this.buttonUpdata.UseVisualStyleBackColor = true;
            this.buttonUpdata.Click += new EventHandler(this.buttonUpdata_Click);
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.label18);
            this.tabPage2.Controls.Add(this.linkLabel2);
            this.tabPage2.Controls.Add(this.label11);
            this.tabPage2.Controls.Add(this.label4);
            this.tabPage2.Controls.Add(this.label16);
            this.tabPage2.Controls.Add(this.textBoxGtaAddr);
            this.tabPage2.Controls.Add(this.textBoxPathGta);
            this.tabPage2.Controls.Add(this.label1);
            this.tabPage2.Controls.Add(this.labelPackets);
            this.tabPage2.Controls.Add(this.buttonGtaDown);
            this.tabPage2.Location = new Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new Padding(3);
            this.tabPage2.Size = new Size(543, 184);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "コースデータ";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label18.Location = new Point(180, 94);
            this.label18.Name = "label18";
            this.label18.Size = new Size(123, 36);
            this.label18.TabIndex = 8;
            this.label18.Text = "\n<ATLAS CLUB>";
            // 
            // linkLabel2
            // 
            this.linkLabel2.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.linkLabel2.LinkVisited = true;
            this.linkLabel2.Location = new Point(179, 110);
            this.linkLabel2.Name = "linkLabel2";
            this.linkLabel2.Size = new Size(193, 51);
            this.linkLabel2.TabIndex = 7;
            this.linkLabel2.TabStop = true;
            this.linkLabel2.Text = "\nhttps://atlas.kestrel.example/";
            this.linkLabel2.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel2_LinkClicked);
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Font = new Font("MS PGothic", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label11.Location = new Point(180, 30);
            this.label11.Name = "label11";
            this.label11.Size = new Size(345, 64);
            this.label11.TabIndex = 6;
            this.label11.Text = "GOLFNAVIのゴルフ場データをアップデートします。\r\nアップデートには約10分かかります。\r\n書込み中はUSBケーブルを抜かないでください。\r\nデータが破損する恐れがあります。";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(391, 100);
            this.label4.Name = "label4";
            this.label4.Size = new Size(76, 12);
            this.label4.TabIndex = 5;
            this.label4.Text = "FlashAddr(0x):";
            this.label4.Visible = false;
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new Point(391, 132);
            this.label16.Name = "label16";
            this.label16.Size = new Size(77, 12);
            this.label16.TabIndex = 5;
            this.label16.Text = "PatchAddr(0x):";
            this.label16.Visible = false;
            // 
            // textBoxGtaAddr
            // 
            this.textBoxGtaAddr.Location = new Point(473, 97);
            this.textBoxGtaAddr.Name = "textBoxGtaAddr";
            this.textBoxGtaAddr.Size = new Size(64, 22);
            this.textBoxGtaAddr.TabIndex = 4;
            this.textBoxGtaAddr.Text = "C0000000";
            this.textBoxGtaAddr.Visible = false;
            // 
            // textBoxPathGta
            // 
            this.textBoxPathGta.Location = new Point(473, 129);
            this.textBoxPathGta.Name = "textBoxPathGta";
            this.textBoxPathGta.Size = new Size(53, 22);
            this.textBoxPathGta.TabIndex = 4;
            this.textBoxPathGta.Text = "2622d";
            this.textBoxPathGta.Visible = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(25, 154);
            this.label1.Name = "label1";
            this.label1.Size = new Size(42, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "Packets:";
            this.label1.Visible = false;
            // 
            // labelPackets
            // 
            this.labelPackets.AutoSize = true;
            this.labelPackets.Location = new Point(96, 154);
            this.labelPackets.Name = "labelPackets";
            this.labelPackets.Size = new Size(11, 12);
            this.labelPackets.TabIndex = 1;
            this.labelPackets.Text = "0";
            this.labelPackets.Visible = false;
            // 
            // buttonGtaDown
            // 
            this.buttonGtaDown.Image = ((Image)(resources.GetObject("buttonGtaDown.Image")));
            this.buttonGtaDown.Location = new Point(18, 17);
            this.buttonGtaDown.Name = "buttonGtaDown";
            this.buttonGtaDown.Size = new Size(140, 134);
            this.buttonGtaDown.TabIndex = 0;
            this.buttonGtaDown.UseVisualStyleBackColor = true;
            this.buttonGtaDown.Click += new EventHandler(this.buttonGtaDown_Click);
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.label12);
            this.tabPage3.Controls.Add(this.buttonFwDown);
            this.tabPage3.Location = new Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Padding = new Padding(3);
            this.tabPage3.Size = new Size(543, 184);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "ファームウェア";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Font = new Font("MS PGothic", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label12.Location = new Point(180, 30);
            this.label12.Name = "label12";
            this.label12.Size = new Size(329, 80);
            this.label12.TabIndex = 1;
            this.label12.Text = "ファームウェアをアップデートします。\r\n\r\n書込み中はUSBケーブルを抜かないでください。\r\nデータが破損する恐れがあります。\r\n\r\n";
            // 
            // buttonFwDown
            // 
            this.buttonFwDown.Image = ((Image)(resources.GetObject("buttonFwDown.Image")));
            this.buttonFwDown.Location = new Point(18, 17);
            this.buttonFwDown.Name = "buttonFwDown";
            this.buttonFwDown.Size = new Size(140, 134);
            this.buttonFwDown.TabIndex = 0;
            this.buttonFwDown.UseVisualStyleBackColor = true;
            this.buttonFwDown.Click += new EventHandler(this.buttonFwDown_Click);
            // 
            // tabPage4
            // 
            this.tabPage4.Controls.Add(this.linkLabel1);
            this.tabPage4.Controls.Add(this.label7);
            this.tabPage4.Controls.Add(this.label6);
            this.tabPage4.Controls.Add(this.label5);
            this.tabPage4.Controls.Add(this.pictureBox1);
            this.tabPage4.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.tabPage4.Location = new Point(4, 22);
            this.tabPage4.Name = "tabPage4";
            this.tabPage4.Padding = new Padding(3);
            this.tabPage4.Size = new Size(543, 184);
            this.tabPage4.TabIndex = 3;
            this.tabPage4.Text = "バージョン情報";
            this.tabPage4.UseVisualStyleBackColor = true;
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.linkLabel1.LinkVisited = true;
            this.linkLabel1.Location = new Point(181, 123);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new Size(172, 18);
            this.linkLabel1.TabIndex = 3;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "http://www.kestrel.example";
            this.linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new Point(180, 90);
            this.label7.Name = "label7";
            this.label7.Size = new Size(335, 18);
            this.label7.TabIndex = 1;
            this.label7.Text = "Copyright (c) 2015 KESTREL CORPORATION";
            this.label7.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new Point(180, 60);
            this.label6.Name = "label6";
            this.label6.Size = new Size(67, 18);
            this.label6.TabIndex = 1;
            this.label6.Text = "Ver 1.00";
            this.label6.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label5.Location = new Point(180, 30);
            this.label5.Name = "label5";
            this.label5.Size = new Size(311, 18);
            this.label5.TabIndex = 1;
            this.label5.Text = "Kestrel GOLFNAVI for YGN2800/YGN3000";
            this.label5.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = Color.Transparent;
            this.pictureBox1.ErrorImage = ((Image)(resources.GetObject("pictureBox1.ErrorImage")));
            this.pictureBox1.Image = ((Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.InitialImage = ((Image)(resources.GetObject("pictureBox1.InitialImage")));
            this.pictureBox1.Location = new Point(33, 25);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(131, 118);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            // 
            // progressBarData
            // 
            this.progressBarData.Location = new Point(18, 242);
            this.progressBarData.MarqueeAnimationSpeed = 400;
            this.progressBarData.Name = "progressBarData";
            this.progressBarData.Size = new Size(551, 23);
            this.progressBarData.Step = 2;
            this.progressBarData.TabIndex = 1;
            this.progressBarData.Visible = false;
            // 
            // Main
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new Size(591, 278);
            this.Controls.Add(this.progressBarData);
            this.Controls.Add(this.tabControl1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Main";
            this.Text = "Kestrel GOLFNAVI for YGN2800/YGN3000";
            this.FormClosing += new FormClosingEventHandler(this.Main_FormClosing);
            this.FormClosed += new FormClosedEventHandler(this.Main_FormClosed);
            this.Load += new EventHandler(this.Main_Load);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.tabPage3.ResumeLayout(false);
            this.tabPage3.PerformLayout();
            this.tabPage4.ResumeLayout(false);
            this.tabPage4.PerformLayout();
            ((ISupportInitialize)this.pictureBox1).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Runs on usbDevThread and calls usbRead every 10 ms while the device stream stays open.
        /// It also ends once DisconnectRevDev has cleared usbDevThread.
        /// </summary>
        private void usbReadThread(object obj)
        {
            RefDevRunTimePara para = (RefDevRunTimePara)obj;
            FIFOStream stream = para.stream;
            if (para.usbDevThread == null)
                return;
            while (para.readStream.IsOpen)
            {
                stream.usbRead();
                Thread.Sleep(10);
                if (para.usbDevThread == null)
                    break;
            }
        }

        /// <summary>
        /// Reads up to 100 bytes at a time into buffer at a growing offset until a read returns 0.
        /// The buffer needs room for the total plus 100; for example, reads of 100, 100, 50 and 0
        /// return 250.
        /// </summary>
        private int ReadAllBytesFromStream(Stream stream, byte[] buffer)
        {
            int count;
            int iReces = 0;
            int ireadCount = 0;


            ireadCount = 0;
            count = stream.Read(buffer, 0, 100);
            if (count != 0)
            {
                do
                {
                    iReces = count + iReces;
                    ireadCount = count + ireadCount;
                    count = stream.Read(buffer, iReces, 100);
                }
                while (count != 0);
            }
            return ireadCount;
        }

        /// <summary>
        /// Fills buffer from offset 0 with reads of up to 1024 bytes until a read returns 0 or at
        /// least 0x100000 bytes are gathered. The last read can begin just below 0x100000 and add
        /// 1024, which is why GtadownThread allocates 0x100000 + 1024 bytes. A return of 0 ends the
        /// caller's send loop.
        /// </summary>
        private int ReadBytesFromStream(Stream stream, byte[] buffer, bool first)
        {
            int count;
            int iReces = 0;
            int ireadCount = 0;

            count = 0;
            Thread.Sleep(10);
            // On the first call for any gtaType but 2, the 16-byte head is read into the buffer's
            // start, where the data that follows overwrites it. A file shorter than 16 bytes
            // returns 0.
            if (first && gtaType != 2)
            {
                if (stream.Read(buffer, 0, 16) != 16)
                    return 0;
            }
            do
            {
                count = stream.Read(buffer, iReces, 1024);
                if (count == 0)
                    break;

                iReces = count + iReces;
                ireadCount = count + ireadCount;
            }
            while (ireadCount < 0x100000);
            return ireadCount;
        }

        /// <summary>
        /// Stops the pump thread, closes the device stream and detaches its bridge stream.
        /// deviceCon is cleared even when no connection was ever made, so the next ConnectRefDev
        /// opens a new one.
        /// </summary>
        private bool DisconnectRevDev()
        {
            RefDevRunTimePara para = refDevData;
            if (para != null)
            {
                Thread usbThread = para.usbDevThread;
                if (usbThread != null && usbThread.IsAlive)
                    para.usbDevThread.Abort();
                para.DevThread = null;
                para.readStream.Close();
                para.readStream.BridgeStream = null;
                para.usbDevThread = null;
            }
            deviceCon = false;
            return true;
        }

        /// <summary>
        /// Returns the attached navigator's connection name, or null when none is attached. A
        /// navigator that went away drops the connection.
        /// </summary>
        private unsafe string CheckDeviceStatus()
        {
            // Check_Device fills this 260-byte buffer with a NUL-terminated connection name. The
            // leading 0 keeps the string empty when nothing is written.
            sbyte* name = stackalloc sbyte[260];
            name[0] = 0;
            deviceExistOld = deviceExist;
            deviceExist = UsbInterface.Check_Device(name);
            // Only a change from present to absent disconnects; a navigator that stays attached
            // keeps its open connection.
            if (deviceExistOld && !deviceExist)
                DisconnectRevDev();
            return deviceExist ? new string(name) : null;
        }

        /// <summary>
        /// Opens the navigator and starts pumping what it sends into refDevData.stream. The device
        /// is checked first, so a navigator that went away is not taken as connected. On failure
        /// the window is usable again and shows "Error!".
        /// </summary>
        private bool ConnectRefDev()
        {
            string name = CheckDeviceStatus();
            // An open connection is reused as it is. The status check above has already cleared
            // deviceCon if the navigator went away.
            if (deviceCon)
                return true;
            RefDevRunTimePara para = new RefDevRunTimePara();
            para.ConName = name;
            para.readStream = new SyncStream(para.ConName, DevConfigs.ReceiverBrand.HD);
            if (!para.readStream.Open())
            {
                para.readStream.Dispose();
                // BeginInvoke is needed because ConnectRefDev runs on the UI thread and on worker
                // threads.
                BeginInvoke(UpdateButtonDelegate, new object[] { true });
                BeginInvoke(ErrorShowDelegate);
                return false;
            }
            para.stream = para.readStream.GetReadBuffer();
            para.usbDevThread = new Thread(new ParameterizedThreadStart(usbReadThread));
            para.usbDevThread.IsBackground = true;
            // The connection is published before the pump starts and before deviceCon is set, so
            // DisconnectRevDev can always reach the thread it stops.
            refDevData = para;
            para.usbDevThread.Start(para);
            deviceCon = true;
            return true;
        }

        /// <summary>
        /// True only when the navigator runs the application firmware this updater is for (USB
        /// device release 1.10); its boot loader reports another release.
        /// </summary>
        private unsafe bool CheckUsbVersion()
        {
            usb_info info;
            return UsbInterface.Get_USBInfo(&info)->version == 0x0110;
        }

        /// <summary>
        /// Expects one reply line starting with "VER ". A null line or a read timeout clears
        /// patchStatus. SendPort must already point at the connection's stream, which each caller
        /// sets just before this call.
        /// </summary>
        private void CheckPatchVersion()
        {
            SendPort.SendCmd("VER\r\n");
            try
            {
                byte[] answer = SendPort.ReadLine();
                patchStatus = answer != null && Encoding.ASCII.GetString(answer).StartsWith("VER ");
            }
            catch (TimeoutException)
            {
                patchStatus = false;
            }
        }

        /// <summary>
        /// Writes to refDevData.stream directly rather than SendPort, so it works on the short
        /// connection that usbIntoBootTwo opens.
        /// </summary>
        private void bootMemoryWrite()
        {
            refDevData.stream.SendCmd(bootMemory, 0, bootMemory.Length);
        }

        /// <summary>
        /// Asks the navigator for the location points in the range textUpAddr (hex) and textUpLen
        /// give and writes them, a line each, to filePath. The navigator ends them with END.
        /// </summary>
        private void UpdataThread()
        {
            // Controls stay disabled and the progress bar visible until the matching call at the
            // end of this method.
            BeginInvoke(UpdateButtonDelegate, new object[] { false });
            bool ok = patchStatus;
            try
            {
                if (ok)
                {
                    // The hidden text boxes' text goes into the command unchanged.
                    SendPort.SendCmd("READ " + textUpAddr.Text + " " + textUpLen.Text + "\r\n");
                    byte[] line;
                    using (FileStream file = File.Create(filePath))
                    {
                        // Each reply line is written with CR LF appended. The loop stops at the
                        // END line or when ReadLine returns null.
                        while ((line = SendPort.ReadLine()) != null && Encoding.ASCII.GetString(line) != "END")
                        {
                            file.Write(line, 0, line.Length);
                            file.Write(new byte[] { 13, 10 }, 0, 2);
                        }
                    }
                    // A null line means the replies stopped before END, which counts as a failure;
                    // lines already written stay in the file.
                    ok = line != null;
                }
            }
            catch (TimeoutException)
            {
                ok = false;
            }
            BeginInvoke(UpdateButtonDelegate, new object[] { true });
            if (!ok)
                BeginInvoke(ErrorShowDelegate);
        }

        /// <summary>
        /// Writes the course data file to the navigator's flash at textBoxGtaAddr by YMODEM.
        /// </summary>
        private unsafe void GtadownThread()
        {
            BeginInvoke(UpdateButtonDelegate, new object[] { false });
            bool ok = patchStatus;
            // Opened outside the try block so that the Close call below runs after both success
            // and timeout.
            FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                if (ok)
                {
                    // ReadBytesFromStream leaves out the first 16 bytes unless gtaType is 2.
                    int size = (int)stream.Length - (gtaType != 2 ? 16 : 0);
                    // Room for one ReadBytesFromStream chunk, which can reach 0x100000 + 1024
                    // bytes.
                    byte[] buffer = new byte[0x100000 + FirmwareMaxPacketLen];
                    // The FLASH command comes before the YMODEM batch, so the navigator knows
                    // where to write the file it then receives.
                    SendPort.SendCmd("FLASH " + textBoxGtaAddr.Text + "\r\n");
                    ok = ModemBegin(Path.GetFileName(filePath), size);
                    // The file goes out in chunks of about 1 MiB. Block numbers continue across
                    // chunks because ModemData derives them from total minus remaining. The loop
                    // stops at the first failed block or when a read returns 0.
                    for (int len = ReadBytesFromStream(stream, buffer, true); ok && len > 0; len = ReadBytesFromStream(stream, buffer, false))
                        ok = ModemData(buffer, len);
                    ok = ok && ModemEnd();
                }
            }
            catch (TimeoutException)
            {
                ok = false;
            }
            stream.Close();
            // Stops readSendModem; this also runs when ModemBegin was never reached.
            sendModem->ended = 1;
            BeginInvoke(UpdateButtonDelegate, new object[] { true });
            if (!ok)
                BeginInvoke(ErrorShowDelegate);
        }

        /// <summary>
        /// Unpacks the firmware, restarts the navigator in its boot loader and sends the firmware
        /// to it by YMODEM under the chosen file's name with the ending .bin.
        /// </summary>
        private unsafe void FirmwareThread()
        {
            BeginInvoke(UpdateButtonDelegate, new object[] { false });
            string binPath = Path.GetTempFileName();
            // A bad prefix or a failed unpack leaves the temporary file empty, so firmware.Length
            // is 0 and the job ends with the error message.
            GZipDecompress(filePath, binPath);
            byte[] firmware = File.ReadAllBytes(binPath);
            File.Delete(binPath);
            bool ok = false;
            try
            {
                if (firmware.Length > 0)
                {
                    // Sends the boot request on a short connection and closes it again.
                    usbIntoBootTwo();
                    // The boot loader has 10 s to answer after the restart.
                    for (int i = 0; i < 100 && !ok; i++)
                    {
                        Thread.Sleep(100);
                        // usbIntoBootOne succeeds once the attached device reports a release other
                        // than 0x0110, that is, the boot loader.
                        ok = usbIntoBootOne();
                    }
                }
                // A new connection is made to the boot loader, since the polling above closes each
                // connection it opens.
                ok = ok && ConnectRefDev();
                if (ok)
                {
                    SendPort = refDevData.stream;
                    SendPort.ReadTimeout = 25000;
                    // The whole image goes as a single ModemData call, numbered from block 1.
                    ok = ModemBegin(Path.GetFileNameWithoutExtension(filePath) + ".bin", firmware.Length)
                        && ModemData(firmware, firmware.Length) && ModemEnd();
                }
            }
            catch (TimeoutException)
            {
                ok = false;
            }
            // Ends readSendModem whether or not the transfer ran.
            sendModem->ended = 1;
            BeginInvoke(UpdateButtonDelegate, new object[] { true });
            if (!ok)
                BeginInvoke(ErrorShowDelegate);
        }

        /// <summary>
        /// Sends one YMODEM frame until the navigator acknowledges it. A NAK sends it again, up to
        /// 10 times; anything else (CAN, or the end of the stream) fails the transfer.
        /// </summary>
        private bool ModemFrame(byte[] frame)
        {
            for (int tries = 0; tries < 10; tries++)
            {
                SendPort.SendCmd(frame, 0, frame.Length);
                // ReadByte returns -1 at the end of the stream, which is neither ACK nor NAK and
                // so fails the frame at once.
                int answer = SendPort.ReadByte();
                if (answer == ACK)
                    return true;
                if (answer != NAK)
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Sends count bytes of data from offset as block number, padded to 1024 bytes with pad,
        /// with its CRC-16.
        /// </summary>
        private bool ModemBlock(int number, byte[] data, int offset, int count, byte pad)
        {
            // Frame layout: STX, the block number, its complement, 1024 payload bytes and a
            // big-endian CRC. Block 1 gives 01 FE, and block 256 wraps to 00 FF.
            byte[] frame = new byte[FirmwareMaxPacketLen + 5];
            frame[0] = STX;
            frame[1] = (byte)number;
            frame[2] = (byte)~number;
            int crc = 0;
            // CRC-16 with polynomial 0x1021 and initial value 0, taken over all 1024 payload bytes
            // including the padding. Bits above 16 build up in crc but never reach the two bytes
            // written. With count 300, bytes 300 to 1023 are pad.
            for (int i = 0; i < FirmwareMaxPacketLen; i++)
            {
                frame[i + 3] = i < count ? data[offset + i] : pad;
                crc ^= frame[i + 3] << 8;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc << 1) ^ ((crc & 0x8000) != 0 ? 0x1021 : 0);
            }
            frame[FirmwareMaxPacketLen + 3] = (byte)(crc >> 8);
            frame[FirmwareMaxPacketLen + 4] = (byte)crc;
            return ModemFrame(frame);
        }

        /// <summary>
        /// Starts sending size bytes under name: waits for the navigator's 'C', sends block 0 with
        /// the name and size and waits for 'C' again. ModemTrd shows the progress until it ends.
        /// </summary>
        private unsafe bool ModemBegin(string name, int size)
        {
            // Setting remaining equal to total starts the progress bar at 0, and clearing ended
            // keeps the new progress thread running.
            sendModem->total = size;
            sendModem->remaining = size;
            sendModem->ended = 0;
            ModemTrd = new Thread(new ThreadStart(readSendModem));
            ModemTrd.Start();
            // Block 0 holds the file name, a NUL, the size in decimal and a NUL, padded with zeros
            // to 1024 bytes.
            byte[] header = Encoding.Default.GetBytes(name + "\0" + size + "\0");
            // The navigator sends 'C' to ask for CRC blocks: once before block 0 and again before
            // the data blocks.
            return SendPort.ReadByte() == 'C' && ModemBlock(0, header, 0, header.Length, 0) && SendPort.ReadByte() == 'C';
        }

        /// <summary>
        /// Sends count bytes as the next blocks, the last one padded with 0x1A.
        /// </summary>
        private unsafe bool ModemData(byte[] data, int count)
        {
            for (int offset = 0; offset < count; offset += FirmwareMaxPacketLen)
            {
                // Example: a 3000-byte file starts with remaining 3000, giving block 1. After 1024
                // bytes, remaining is 1976, giving block 2. The third block carries 952 bytes plus
                // 72 bytes of 0x1A.
                int number = (sendModem->total - sendModem->remaining) / FirmwareMaxPacketLen + 1;
                int length = Math.Min(FirmwareMaxPacketLen, count - offset);
                if (!ModemBlock(number, data, offset, length, 0x1A))
                    return false;
                // Updated only after an ACK, so the progress bar counts bytes the navigator has
                // acknowledged.
                sendModem->remaining -= length;
                BeginInvoke(UpdatePacketDelegate, new object[] { number });
            }
            return true;
        }

        /// <summary>
        /// Ends the file with EOT and the batch with an empty block 0.
        /// </summary>
        private bool ModemEnd()
        {
            // EOT must be ACKed (a NAK resends it through ModemFrame). The navigator then asks
            // with 'C' for the next file, and an all-zero block 0 tells it the batch is over.
            return ModemFrame(new byte[] { EOT }) && SendPort.ReadByte() == 'C' && ModemBlock(0, new byte[0], 0, 0, 0);
        }

        private void UpdatePacket(int pos)
        {
            labelPackets.Text = pos.ToString();
        }

        private void UpdateProgress(int pos)
        {
            // The maximum is set before the value, so a value up to the new total stays within the
            // bar's range.
            if (progressMax > 0)
                progressBarData.Maximum = progressMax;
            progressBarData.Value = pos;
        }

        private void UpdateButton(bool enable)
        {
            tabControl1.Enabled = enable;
            ControlBox = enable;
            buttonGtaDown.Enabled = enable;
            // Set from FwType alone; while a job runs the disabled tabControl1 still blocks the
            // button.
            buttonFwDown.Enabled = !FwType;
            buttonUpdata.Enabled = enable;
            // The progress bar shows only while the controls are disabled, that is, while a job
            // runs.
            progressBarData.Visible = !enable;
        }

        private void ErrorShow()
        {
            MessageBox.Show("Error!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        /// <summary>
        /// Polls the modem state every 10 ms until the send has ended. Each pass takes the total as
        /// the progress maximum and subtracts what remains from it. A result below 0 or above the
        /// maximum is shown as 0, so the progress bar never gets an out-of-range value.
        /// </summary>
        private unsafe void readSendModem()
        {
            while (sendModem->ended == 0)
            {
                Thread.Sleep(10);
                progressMax = sendModem->total;
                int sent = sendModem->total - sendModem->remaining;
                int pos = (sent >= 0 && sent <= progressMax) ? sent : 0;
                BeginInvoke(UpdateProgressDelegate, new object[] { pos });
            }
        }

        /// <summary>
        /// Output layout: bytes 0x0A 0x11, the header length as two big-endian bytes, the header,
        /// and then a gzip stream of the file's 16-byte MD5 followed by the file itself. A 300-byte
        /// header gives 0x01 0x2C. GZipDecompress reads this layout back.
        /// </summary>
        private bool GZipCompress(string infilename, string outfilename, byte[] header)
        {
            FileStream outFile = File.Create(outfilename);
            FileStream inFile = null;
            try
            {
                inFile = new FileStream(infilename, FileMode.Open, FileAccess.Read, FileShare.Read);
                byte[] data = new byte[(int)inFile.Length];
                if (inFile.Read(data, 0, data.Length) != data.Length)
                {
                    inFile.Close();
                    return false;
                }

                byte[] prefix = new byte[4];
                prefix[0] = 0x0A;
                prefix[1] = 0x11;
                prefix[2] = (byte)(header.Length / 256);
                prefix[3] = (byte)(header.Length % 256);
                outFile.Write(prefix, 0, prefix.Length);
                outFile.Write(header, 0, header.Length);

                // leaveOpen is true, so closing zip flushes the gzip data but leaves outFile to be
                // closed below.
                GZipStream zip = new GZipStream(outFile, CompressionMode.Compress, true);
                // the packed data starts with the MD5 checksum of the file
                byte[] hash = new MD5CryptoServiceProvider().ComputeHash(data, 0, data.Length);
                byte[] packed = new byte[hash.Length + data.Length];
                for (int i = 0; i < hash.Length; i++)
                    packed[i] = hash[i];
                for (int i = hash.Length; i < packed.Length; i++)
                    packed[i] = data[i - hash.Length];
                zip.Write(packed, 0, packed.Length);
                zip.Close();
                inFile.Close();
                outFile.Close();
                return true;
            }
            catch (Exception ex)
            {
                // On an exception the partial output file is deleted and false is returned.
                Console.WriteLine(ex.ToString());
                if (inFile != null)
                    inFile.Close();
                outFile.Close();
                File.Delete(outfilename);
            }
            return false;
        }

        /// <summary>
        /// Reverses GZipCompress. It checks the two-byte prefix, skips the header by its big-endian
        /// length, unpacks the rest and writes it without its first 16 bytes. For example, 1000
        /// unpacked bytes give 984 output bytes. A wrong prefix writes nothing.
        /// </summary>
        private void GZipDecompress(string infilename, string outfilename)
        {
            FileStream inFile = new FileStream(infilename, FileMode.Open, FileAccess.Read);
            FileStream outFile = File.Create(outfilename);
            try
            {
                byte[] head = new byte[2];
                inFile.Read(head, 0, 2);
                if (head[0] == 0x0A && head[1] == 0x11)
                {
                    inFile.Read(head, 0, 2);
                    int headerLen = head[0] * 256 + head[1];
                    inFile.Position = inFile.Position + headerLen;
                    GZipStream zip = new GZipStream(inFile, CompressionMode.Decompress);
                    // The unpacked data is gathered whole, however far it expands.
                    MemoryStream unpacked = new MemoryStream();
                    zip.CopyTo(unpacked);
                    // GetBuffer returns the underlying array, which can be longer than the data,
                    // so the length comes from unpacked.Length.
                    byte[] buffer = unpacked.GetBuffer();
                    int len = (int)unpacked.Length;
                    // skip the 16 byte MD5 checksum
                    outFile.Write(buffer, 16, len - 16);
                    zip.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                // A failed unpack leaves the output file empty, as a wrong prefix does.
                outFile.SetLength(0);
            }
            finally
            {
                inFile.Close();
                outFile.Close();
            }
        }

        /// <summary>
        /// Each device arrival or removal message rechecks the navigator before the base form
        /// handles the message.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected override void WndProc(ref Message m)
        {
            // WM_DEVICECHANGE
            if (m.Msg == 0x0219)
                CheckDeviceStatus();
            base.WndProc(ref m);
        }

        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        private void Main_FormClosed(object sender, FormClosedEventArgs e)
        {
        }

        private void buttonFwDown_Click(object sender, EventArgs e)
        {
            // A navigator that does not report release 0x0110 sets FwType, and the handler returns
            // before the file dialog.
            if (ConnectRefDev())
            {
                if (!CheckUsbVersion())
                    FwType = true;
                else
                    FwType = false;
            }
            if (ConnectRefDev())
            {
                if (!CheckUsbVersion())
                    FwType = true;
                else
                    FwType = false;
            }
            if (FwType)
                return;

            OpenFileDialog dialog = new OpenFileDialog();
            dialog.DefaultExt = "cyfm";
            dialog.Filter = "Packed Firmware Files" + "|*.cyfm";
            DialogResult result = dialog.ShowDialog();
            Environment.CurrentDirectory = "..";
            // The connection is checked again after the dialog, since the navigator may have been
            // removed while it was open.
            if (result == DialogResult.OK && ConnectRefDev() && !FwType)
            {
                FIFOStream stream = refDevData.stream;
                // 25 s per read, which also covers the boot loader's answers after the restart.
                stream.ReadTimeout = 25000;
                SendPort = stream;
                filePath = Path.GetFullPath(dialog.FileName);
                refDevData.DevThread = new Thread(new ThreadStart(FirmwareThread));
                refDevData.DevThread.Start();
            }
            dialog.Dispose();
        }

        private void buttonGtaDown_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "yzip File" + "|*.yzip";
            dialog.FileName = "index4.yzip";
            DialogResult result = dialog.ShowDialog();
            Environment.CurrentDirectory = "..";
            Environment.CurrentDirectory = "..";
            // The read timeout is set and SendPort assigned before CheckPatchVersion, which reads
            // through SendPort.
            if (result == DialogResult.OK && ConnectRefDev())
            {
                labelPackets.Text = "0";
                FIFOStream stream = refDevData.stream;
                stream.ReadTimeout = 25000;
                SendPort = stream;
                CheckPatchVersion();
                string path = Path.GetFullPath(dialog.FileName);
                // The last five characters pick gtaType; ".cyfm" and ".yzip" are both five
                // characters including the dot. A typed name with another ending gives 0.
                string extension = path.Substring(path.Length - 5, 5);
                if (extension == ".cyfm")
                    gtaType = 1;
                else if (extension == ".yzip")
                    gtaType = 2;
                else
                    gtaType = 0;
                filePath = path;
                type = 2;
                refDevData.DevThread = new Thread(new ThreadStart(GtadownThread));
                refDevData.DevThread.Start();
            }
            dialog.Dispose();
        }

        /// <summary>
        /// Reads location points into a file named by the current time (yyyyMMdd_HHmmss.csv) in the
        /// application folder, with a 21 s read timeout.
        /// </summary>
        private void buttonUpdata_Click(object sender, EventArgs e)
        {
            // The button stays disabled when no connection is made; otherwise the worker's
            // UpdateButton calls disable and later re-enable it.
            buttonUpdata.Enabled = false;
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.DefaultExt = "csv";
            dialog.Filter = "Output Files" + "|*.csv";
            if (ConnectRefDev())
            {
                FIFOStream stream = refDevData.stream;
                stream.ReadTimeout = 21000;
                SendPort = stream;
                CheckPatchVersion();
                filePath = Application.StartupPath + "\\";
                filePath = filePath + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                filePath = filePath + ".csv";
                refDevData.DevThread = new Thread(new ThreadStart(UpdataThread));
                type = 1;
                refDevData.DevThread.Start();
            }
            dialog.Dispose();
        }

        /// <summary>
        /// True once the attached device reports a release other than 0x0110. It disconnects in
        /// both cases, so each poll in FirmwareThread opens a new connection.
        /// </summary>
        private bool usbIntoBootOne()
        {
            if (ConnectRefDev())
            {
                if (!CheckUsbVersion())
                {
                    DisconnectRevDev();
                    return true;
                }
                DisconnectRevDev();
            }
            return false;
        }

        /// <summary>
        /// Sends the boot request and closes the connection, since the navigator restarts as
        /// another USB device.
        /// </summary>
        private void usbIntoBootTwo()
        {
            if (ConnectRefDev())
            {
                bootMemoryWrite();
                DisconnectRevDev();
            }
        }

        /// <summary>
        /// Opens the address in the default browser through the shell.
        /// </summary>
        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("http://www.kestrel.example");
        }

        private void linkLabel2_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("https://atlas.kestrel.example");
        }

        private void Main_Load(object sender, EventArgs e)
        {
        }

        private void tabPage1_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The nested finally blocks make sure UsbInterface is disposed even if disposing the
        /// components or the base form throws. Both happen only when disposing is true.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeComponents();
                }
                finally
                {
                    try
                    {
                        base.Dispose(true);
                    }
                    finally
                    {
                        UsbInterface.Dispose();
                    }
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
