namespace ctlwincs
{
    partial class Form1
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItemSetting = new System.Windows.Forms.ToolStripMenuItem();
            this.QuitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.comboboxSerialPort = new System.Windows.Forms.ComboBox();
            this.comboboxDisplay = new System.Windows.Forms.ComboBox();
            this.radioAreaAll = new System.Windows.Forms.RadioButton();
            this.radioAreaSpecific = new System.Windows.Forms.RadioButton();
            this.textboxAreaX = new System.Windows.Forms.TextBox();
            this.radioAreaTopLeft = new System.Windows.Forms.RadioButton();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.textboxAreaY = new System.Windows.Forms.TextBox();
            this.checkboxOptionDither = new System.Windows.Forms.CheckBox();
            this.label6 = new System.Windows.Forms.Label();
            this.textboxAreaH = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.textboxAreaW = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.label9 = new System.Windows.Forms.Label();
            this.button2 = new System.Windows.Forms.Button();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Interval = 500;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Text = "Chibimo";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemSetting,
            this.QuitToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(101, 48);
            // 
            // toolStripMenuItemSetting
            // 
            this.toolStripMenuItemSetting.Enabled = false;
            this.toolStripMenuItemSetting.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.toolStripMenuItemSetting.Name = "toolStripMenuItemSetting";
            this.toolStripMenuItemSetting.Size = new System.Drawing.Size(100, 22);
            this.toolStripMenuItemSetting.Text = "設定";
            // 
            // QuitToolStripMenuItem
            // 
            this.QuitToolStripMenuItem.Name = "QuitToolStripMenuItem";
            this.QuitToolStripMenuItem.Size = new System.Drawing.Size(100, 22);
            this.QuitToolStripMenuItem.Text = "終了";
            this.QuitToolStripMenuItem.Click += new System.EventHandler(this.QuitToolStripMenuItem_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(57, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "出力ポート";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(86, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(82, 12);
            this.label2.TabIndex = 2;
            this.label2.Text = "対象ディスプレイ";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(324, 9);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(53, 12);
            this.label3.TabIndex = 3;
            this.label3.Text = "表示領域";
            // 
            // comboboxSerialPort
            // 
            this.comboboxSerialPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboboxSerialPort.FormattingEnabled = true;
            this.comboboxSerialPort.Location = new System.Drawing.Point(14, 24);
            this.comboboxSerialPort.Name = "comboboxSerialPort";
            this.comboboxSerialPort.Size = new System.Drawing.Size(68, 20);
            this.comboboxSerialPort.TabIndex = 4;
            this.comboboxSerialPort.SelectedIndexChanged += new System.EventHandler(this.comboboxSerialPort_SelectedIndexChanged);
            // 
            // comboboxDisplay
            // 
            this.comboboxDisplay.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboboxDisplay.FormattingEnabled = true;
            this.comboboxDisplay.Location = new System.Drawing.Point(88, 24);
            this.comboboxDisplay.Name = "comboboxDisplay";
            this.comboboxDisplay.Size = new System.Drawing.Size(231, 20);
            this.comboboxDisplay.TabIndex = 5;
            this.comboboxDisplay.SelectedIndexChanged += new System.EventHandler(this.comboboxDisplay_SelectedIndexChanged);
            // 
            // radioAreaAll
            // 
            this.radioAreaAll.AutoSize = true;
            this.radioAreaAll.Location = new System.Drawing.Point(326, 27);
            this.radioAreaAll.Name = "radioAreaAll";
            this.radioAreaAll.Size = new System.Drawing.Size(100, 16);
            this.radioAreaAll.TabIndex = 6;
            this.radioAreaAll.TabStop = true;
            this.radioAreaAll.Text = "ディスプレイ全体";
            this.radioAreaAll.UseVisualStyleBackColor = true;
            this.radioAreaAll.CheckedChanged += new System.EventHandler(this.radioAreaAll_CheckedChanged);
            // 
            // radioAreaSpecific
            // 
            this.radioAreaSpecific.AutoSize = true;
            this.radioAreaSpecific.Location = new System.Drawing.Point(326, 71);
            this.radioAreaSpecific.Name = "radioAreaSpecific";
            this.radioAreaSpecific.Size = new System.Drawing.Size(47, 16);
            this.radioAreaSpecific.TabIndex = 7;
            this.radioAreaSpecific.TabStop = true;
            this.radioAreaSpecific.Text = "指定";
            this.radioAreaSpecific.UseVisualStyleBackColor = true;
            this.radioAreaSpecific.CheckedChanged += new System.EventHandler(this.radioAreaSpecific_CheckedChanged);
            // 
            // textboxAreaX
            // 
            this.textboxAreaX.Location = new System.Drawing.Point(403, 70);
            this.textboxAreaX.Name = "textboxAreaX";
            this.textboxAreaX.Size = new System.Drawing.Size(42, 19);
            this.textboxAreaX.TabIndex = 8;
            this.textboxAreaX.TextChanged += new System.EventHandler(this.textboxAreaX_TextChanged);
            // 
            // radioAreaTopLeft
            // 
            this.radioAreaTopLeft.AutoSize = true;
            this.radioAreaTopLeft.Location = new System.Drawing.Point(326, 49);
            this.radioAreaTopLeft.Name = "radioAreaTopLeft";
            this.radioAreaTopLeft.Size = new System.Drawing.Size(47, 16);
            this.radioAreaTopLeft.TabIndex = 9;
            this.radioAreaTopLeft.TabStop = true;
            this.radioAreaTopLeft.Text = "左上";
            this.radioAreaTopLeft.UseVisualStyleBackColor = true;
            this.radioAreaTopLeft.CheckedChanged += new System.EventHandler(this.radioAreaTopLeft_CheckedChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(379, 73);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(18, 12);
            this.label4.TabIndex = 10;
            this.label4.Text = "X=";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(451, 73);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(18, 12);
            this.label5.TabIndex = 11;
            this.label5.Text = "Y=";
            // 
            // textboxAreaY
            // 
            this.textboxAreaY.Location = new System.Drawing.Point(475, 70);
            this.textboxAreaY.Name = "textboxAreaY";
            this.textboxAreaY.Size = new System.Drawing.Size(42, 19);
            this.textboxAreaY.TabIndex = 12;
            this.textboxAreaY.TextChanged += new System.EventHandler(this.textboxAreaY_TextChanged);
            // 
            // checkboxOptionDither
            // 
            this.checkboxOptionDither.AutoSize = true;
            this.checkboxOptionDither.Location = new System.Drawing.Point(88, 73);
            this.checkboxOptionDither.Name = "checkboxOptionDither";
            this.checkboxOptionDither.Size = new System.Drawing.Size(76, 16);
            this.checkboxOptionDither.TabIndex = 13;
            this.checkboxOptionDither.Text = "ディザリング";
            this.checkboxOptionDither.UseVisualStyleBackColor = true;
            this.checkboxOptionDither.CheckedChanged += new System.EventHandler(this.checkboxOptionDither_CheckedChanged);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(86, 58);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(72, 12);
            this.label6.TabIndex = 14;
            this.label6.Text = "表示オプション";
            // 
            // textboxAreaH
            // 
            this.textboxAreaH.Location = new System.Drawing.Point(475, 95);
            this.textboxAreaH.Name = "textboxAreaH";
            this.textboxAreaH.Size = new System.Drawing.Size(42, 19);
            this.textboxAreaH.TabIndex = 18;
            this.textboxAreaH.TextChanged += new System.EventHandler(this.textboxAreaH_TextChanged);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(451, 98);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(19, 12);
            this.label7.TabIndex = 17;
            this.label7.Text = "H=";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(379, 98);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(20, 12);
            this.label8.TabIndex = 16;
            this.label8.Text = "W=";
            // 
            // textboxAreaW
            // 
            this.textboxAreaW.Location = new System.Drawing.Point(403, 95);
            this.textboxAreaW.Name = "textboxAreaW";
            this.textboxAreaW.Size = new System.Drawing.Size(42, 19);
            this.textboxAreaW.TabIndex = 15;
            this.textboxAreaW.TextChanged += new System.EventHandler(this.textboxAreaW_TextChanged);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(14, 146);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 19;
            this.button1.Text = "終了";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(95, 151);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(389, 12);
            this.label9.TabIndex = 20;
            this.label9.Text = "ウインドウを閉じても停止・終了しません。終了するには左のボタンを押してください。";
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(14, 117);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(126, 23);
            this.button2.TabIndex = 21;
            this.button2.Text = "新バージョンをチェック";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(532, 181);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.textboxAreaH);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.textboxAreaW);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.checkboxOptionDither);
            this.Controls.Add(this.textboxAreaY);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.radioAreaTopLeft);
            this.Controls.Add(this.textboxAreaX);
            this.Controls.Add(this.radioAreaSpecific);
            this.Controls.Add(this.radioAreaAll);
            this.Controls.Add(this.comboboxDisplay);
            this.Controls.Add(this.comboboxSerialPort);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "ChibiMo by vendor.example";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem QuitToolStripMenuItem;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox comboboxSerialPort;
        private System.Windows.Forms.ComboBox comboboxDisplay;
        private System.Windows.Forms.RadioButton radioAreaAll;
        private System.Windows.Forms.RadioButton radioAreaSpecific;
        private System.Windows.Forms.TextBox textboxAreaX;
        private System.Windows.Forms.RadioButton radioAreaTopLeft;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox textboxAreaY;
        private System.Windows.Forms.CheckBox checkboxOptionDither;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox textboxAreaH;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox textboxAreaW;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemSetting;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Button button2;
    }
}
