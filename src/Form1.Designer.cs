using System;
using System.Drawing;
using System.Windows.Forms;
using appupdater.uicontrols;

namespace valrorel
{
    partial class Form1
    {
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.BodyPanel = new HCTableLayoutPanel();
            this.pBar = new appupdater.uicontrols.DProgressBar();
            this.IconImage = new System.Windows.Forms.PictureBox();
            this.MessageLabel = new System.Windows.Forms.Label();
            this.FooterPanel = new HCTableLayoutPanel();
            this.YesButton = new appupdater.uicontrols.DSmartButton();
            this.NoButton = new appupdater.uicontrols.DSmartButton();
            this.HeaderPanel = new HCTableLayoutPanel();
            this.TitleLabel = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.BodyPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.IconImage)).BeginInit();
            this.FooterPanel.SuspendLayout();
            this.HeaderPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
            this.panel1.BackColor = System.Drawing.Color.Transparent;
            this.panel1.Controls.Add(this.tableLayoutPanel2);
            this.panel1.Controls.Add(this.HeaderPanel);
            this.panel1.Location = new System.Drawing.Point(0, 50);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(585, 275);
            this.panel1.TabIndex = 1;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.BackColor = System.Drawing.SystemColors.Control;
            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Controls.Add(this.BodyPanel, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.FooterPanel, 0, 1);
            this.tableLayoutPanel2.Location = new System.Drawing.Point(0, 65);
            this.tableLayoutPanel2.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 2;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(585, 210);
            this.tableLayoutPanel2.TabIndex = 2;
            // 
            // BodyPanel
            // 
            this.BodyPanel.BackColor = System.Drawing.Color.Transparent;
            this.BodyPanel.ColumnCount = 2;
            this.BodyPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.BodyPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.BodyPanel.Controls.Add(this.pBar, 1, 1);
            this.BodyPanel.Controls.Add(this.IconImage, 0, 0);
            this.BodyPanel.Controls.Add(this.MessageLabel, 1, 0);
            this.BodyPanel.Location = new System.Drawing.Point(0, 0);
            this.BodyPanel.Margin = new System.Windows.Forms.Padding(0);
            this.BodyPanel.Name = "BodyPanel";
            this.BodyPanel.RowCount = 2;
            this.BodyPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 70F));
            this.BodyPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.BodyPanel.Size = new System.Drawing.Size(585, 153);
            this.BodyPanel.TabIndex = 8;
            // 
            // pBar
            // 
            this.pBar.Background = System.Drawing.Color.Empty;
            this.pBar.CustomRender = false;
            this.pBar.Location = new System.Drawing.Point(113, 80);
            this.pBar.Margin = new System.Windows.Forms.Padding(10, 10, 25, 10);
            this.pBar.MarqueeAnimationSpeed = 1;
            this.pBar.Name = "pBar";
            this.pBar.ProgressColor = System.Drawing.Color.Empty;
            this.pBar.Size = new System.Drawing.Size(447, 23);
            this.pBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.pBar.TabIndex = 0;
            // 
            // IconImage
            // 
            this.IconImage.Location = new System.Drawing.Point(25, 30);
            this.IconImage.Margin = new System.Windows.Forms.Padding(25, 30, 10, 3);
            this.IconImage.Name = "IconImage";
            this.BodyPanel.SetRowSpan(this.IconImage, 2);
            this.IconImage.Size = new System.Drawing.Size(68, 68);
            this.IconImage.TabIndex = 5;
            this.IconImage.TabStop = false;
            // 
            // MessageLabel
            // 
            this.MessageLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.MessageLabel.AutoSize = true;
            this.MessageLabel.Location = new System.Drawing.Point(113, 53);
            this.MessageLabel.Margin = new System.Windows.Forms.Padding(10, 0, 10, 0);
            this.MessageLabel.MaximumSize = new System.Drawing.Size(447, 0);
            this.MessageLabel.Name = "MessageLabel";
            this.MessageLabel.Size = new System.Drawing.Size(65, 17);
            this.MessageLabel.TabIndex = 2;
            this.MessageLabel.Text = "Message";
            this.MessageLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // FooterPanel
            // 
            this.FooterPanel.ColumnCount = 2;
            this.FooterPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.FooterPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.FooterPanel.Controls.Add(this.YesButton, 0, 0);
            this.FooterPanel.Controls.Add(this.NoButton, 1, 0);
            this.FooterPanel.Location = new System.Drawing.Point(0, 153);
            this.FooterPanel.Margin = new System.Windows.Forms.Padding(0);
            this.FooterPanel.Name = "FooterPanel";
            this.FooterPanel.RowCount = 1;
            this.FooterPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.FooterPanel.Size = new System.Drawing.Size(585, 57);
            this.FooterPanel.BackColor = Color.Transparent;
            this.FooterPanel.TabIndex = 7;
            // 
            // YesButton
            // 
            this.YesButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.YesButton.AutoSize = true;
            this.YesButton.BackColor = System.Drawing.Color.White;
            this.YesButton.DisabledImage = null;
            this.YesButton.DownImage = null;
            this.YesButton.FocusImage = null;
            this.YesButton.HoverImage = null;
            this.YesButton.Location = new System.Drawing.Point(370, 0);
            this.YesButton.Margin = new System.Windows.Forms.Padding(3, 0, 5, 25);
            this.YesButton.Name = "YesButton";
            this.YesButton.NormalImage = null;
            this.YesButton.PressedForeColor = System.Drawing.Color.Empty;
            this.YesButton.Size = new System.Drawing.Size(90, 32);
            this.YesButton.TabIndex = 3;
            this.YesButton.Text = "OK";
            this.YesButton.UseVisualStyleBackColor = false;
            this.YesButton.SmartClick += new System.EventHandler(this.YesButton_Click);
            // 
            // NoButton
            // 
            this.NoButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.NoButton.BackColor = System.Drawing.Color.White;
            this.NoButton.DisabledImage = null;
            this.NoButton.DownImage = null;
            this.NoButton.FocusImage = null;
            this.NoButton.HoverImage = null;
            this.NoButton.Location = new System.Drawing.Point(470, 0);
            this.NoButton.Margin = new System.Windows.Forms.Padding(5, 0, 25, 25);
            this.NoButton.Name = "NoButton";
            this.NoButton.NormalImage = null;
            this.NoButton.PressedForeColor = System.Drawing.Color.Empty;
            this.NoButton.Size = new System.Drawing.Size(90, 32);
            this.NoButton.TabIndex = 4;
            this.NoButton.Text = "Cancel";
            this.NoButton.UseVisualStyleBackColor = false;
            this.NoButton.SmartClick += new System.EventHandler(this.NoButton_Click);
            // 
            // HeaderPanel
            // 
            this.HeaderPanel.BackColor = System.Drawing.Color.Transparent;
            this.HeaderPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.HeaderPanel.Controls.Add(this.TitleLabel);
            this.HeaderPanel.Location = new System.Drawing.Point(0, 0);
            this.HeaderPanel.Margin = new System.Windows.Forms.Padding(0);
            this.HeaderPanel.Name = "HeaderPanel";
            this.HeaderPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.HeaderPanel.Size = new System.Drawing.Size(585, 65);
            this.HeaderPanel.TabIndex = 6;
            // 
            // TitleLabel
            // 
            this.TitleLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.TitleLabel.Location = new System.Drawing.Point(25, 38);
            this.TitleLabel.Margin = new System.Windows.Forms.Padding(25, 0, 3, 10);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.Size = new System.Drawing.Size(88, 17);
            this.TitleLabel.TabIndex = 1;
            this.TitleLabel.Text = "Repair Utility";
            // 
            // Form1
            // 
            this.AcceptButton = this.YesButton;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackColor = System.Drawing.Color.DimGray;
            this.ClientSize = new System.Drawing.Size(585, 325);
            this.ControlBox = false;
            this.Controls.Add(this.panel1);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "Form1";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SupportAssist Repair";
            this.TransparencyKey = System.Drawing.Color.DimGray;
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.panel1.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.BodyPanel.ResumeLayout(false);
            this.BodyPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.IconImage)).EndInit();
            this.FooterPanel.ResumeLayout(false);
            this.FooterPanel.PerformLayout();
            this.HeaderPanel.ResumeLayout(false);
            this.HeaderPanel.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private Panel panel1;
        private HCTableLayoutPanel HeaderPanel;
        private Label TitleLabel;
        private HCTableLayoutPanel FooterPanel;
        private appupdater.uicontrols.DSmartButton YesButton;
        private appupdater.uicontrols.DSmartButton NoButton;
        private HCTableLayoutPanel BodyPanel;
        private appupdater.uicontrols.DProgressBar pBar;
        private PictureBox IconImage;
        private Label MessageLabel;
        private TableLayoutPanel tableLayoutPanel2;
    }
}
