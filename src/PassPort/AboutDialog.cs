/*
 * Builds a fixed-size about window of four group boxes with read-only text and a credits list,
 * loading its images, icon and license text from the form's resources.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PassPort
{
	public class AboutDialog : Form
	{
		private GroupBox Version;
		private GroupBox Info;
		private GroupBox License;
		private GroupBox Credits;
		private TextBox LicenseTextBox;
		private TextBox InfoText;
		private TextBox VersionText;
		private ColumnHeader CreditContact;
		private ColumnHeader Credit;
		private System.ComponentModel.IContainer components;

		public AboutDialog ()
		{
			InitializeComponent();
		}
		
		protected override void Dispose(bool disposing) {
			try {
				if (disposing) {
					if (components != null) {
						components.Dispose();
					}
				}
			} finally {
				// Runs even if disposing the components throws.
				base.Dispose(disposing);
			}
		}
		
		private void InitializeComponent() {
			components = new System.ComponentModel.Container();
			System.Windows.Forms.ListView CreditsView;
			System.Windows.Forms.ImageList PictureList;
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PassPort.AboutDialog));
			this.Credit = new System.Windows.Forms.ColumnHeader();
			this.CreditContact = new System.Windows.Forms.ColumnHeader();
			this.Version = new System.Windows.Forms.GroupBox();
			this.VersionText = new System.Windows.Forms.TextBox();
			this.Info = new System.Windows.Forms.GroupBox();
			this.InfoText = new System.Windows.Forms.TextBox();
			this.License = new System.Windows.Forms.GroupBox();
			this.LicenseTextBox = new System.Windows.Forms.TextBox();
			this.Credits = new System.Windows.Forms.GroupBox();
			System.Windows.Forms.ImageList PictureListSmall;
			PictureList = new System.Windows.Forms.ImageList(this.components);
			CreditsView = new System.Windows.Forms.ListView();
			PictureListSmall = new System.Windows.Forms.ImageList(this.components);
			this.Version.SuspendLayout();
			this.Info.SuspendLayout();
			this.License.SuspendLayout();
			this.Credits.SuspendLayout();
			this.SuspendLayout();
			// 
			// PictureList
			// 
			PictureList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("PictureList.ImageStream")));
			PictureList.TransparentColor = System.Drawing.Color.Transparent;
			PictureList.Images.SetKeyName(0, "AVATAR.JPG");
			PictureList.Images.SetKeyName(1, "PassPort.ico");
			// 
			// CreditsView
			// 
			CreditsView.AllowColumnReorder = true;
			CreditsView.AutoArrange = false;
			CreditsView.BackColor = System.Drawing.SystemColors.Control;
			CreditsView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
									this.Credit,
									this.CreditContact});
			CreditsView.FullRowSelect = true;
			System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem("Robin", 1);
			System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem(new string[] {
									"tjb",
									"tjb@mail.example"}, 0);
			listViewItem2.ToolTipText = "tjb@mail.example";
			System.Windows.Forms.ListViewItem listViewItem3 = new System.Windows.Forms.ListViewItem(new string[] {
									"NovaK",
									"novak@mail.example"}, 1);
			System.Windows.Forms.ListViewItem listViewItem4 = new System.Windows.Forms.ListViewItem(new string[] {
									"Zephyr",
									"zephyr@mail.example"}, 1);
			listViewItem4.ToolTipText = "zephyr@mail.example";
			CreditsView.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
									listViewItem1,
									listViewItem2,
									listViewItem3,
									listViewItem4});
			CreditsView.LargeImageList = PictureList;
			CreditsView.Location = new System.Drawing.Point(13, 18);
			CreditsView.MultiSelect = false;
			CreditsView.Name = "CreditsView";
			CreditsView.ShowGroups = false;
			CreditsView.ShowItemToolTips = true;
			CreditsView.Size = new System.Drawing.Size(403, 77);
			CreditsView.SmallImageList = PictureList;
			CreditsView.TabIndex = 0;
			CreditsView.TabStop = false;
			CreditsView.UseCompatibleStateImageBehavior = false;
			// 
			// Credit
			// 
			this.Credit.Text = "Credit";
			this.Credit.Width = 156;
			// 
			// CreditContact
			// 
			this.CreditContact.Text = "Contact";
			this.CreditContact.Width = 241;
			// 
			// PictureListSmall
			// 
			PictureListSmall.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("PictureListSmall.ImageStream")));
			PictureListSmall.TransparentColor = System.Drawing.Color.Transparent;
			PictureListSmall.Images.SetKeyName(0, "AVATAR.JPG");
			// 
			// Version
			// 
			this.Version.Controls.Add(this.VersionText);
			this.Version.Location = new System.Drawing.Point(12, 66);
			this.Version.Name = "Version";
			this.Version.Size = new System.Drawing.Size(422, 46);
			this.Version.TabIndex = 0;
			this.Version.TabStop = false;
			this.Version.Text = "Version";
			// 
			// VersionText
			// 
			this.VersionText.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.VersionText.Location = new System.Drawing.Point(6, 18);
			this.VersionText.Multiline = true;
			this.VersionText.Name = "VersionText";
			this.VersionText.ReadOnly = true;
			this.VersionText.Size = new System.Drawing.Size(410, 23);
			this.VersionText.TabIndex = 2;
			this.VersionText.TabStop = false;
			this.VersionText.Text = "1.0.1 (2008-Nov-09)";
			this.VersionText.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.VersionText.WordWrap = false;
			// 
			// Info
			// 
			this.Info.Controls.Add(this.InfoText);
			this.Info.Location = new System.Drawing.Point(13, 12);
			this.Info.Name = "Info";
			this.Info.Size = new System.Drawing.Size(421, 49);
			this.Info.TabIndex = 1;
			this.Info.TabStop = false;
			this.Info.Text = "Info";
			// 
			// InfoText
			// 
			this.InfoText.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.InfoText.Location = new System.Drawing.Point(9, 18);
			this.InfoText.Multiline = true;
			this.InfoText.Name = "InfoText";
			this.InfoText.ReadOnly = true;
			this.InfoText.Size = new System.Drawing.Size(406, 26);
			this.InfoText.TabIndex = 1;
			this.InfoText.TabStop = false;
			this.InfoText.Text = "The PassPort utility allows forwarding of any local port (on all local interfaces" +
				") \r\nto any port on a remote server. Several ports can be forwarded at the same " +
				"time.";
			this.InfoText.WordWrap = false;
			// 
			// License
			// 
			this.License.Controls.Add(this.LicenseTextBox);
			this.License.Location = new System.Drawing.Point(13, 119);
			this.License.Name = "License";
			this.License.Size = new System.Drawing.Size(421, 133);
			this.License.TabIndex = 2;
			this.License.TabStop = false;
			this.License.Text = "License";
			// 
			// LicenseTextBox
			// 
			this.LicenseTextBox.Location = new System.Drawing.Point(9, 18);
			this.LicenseTextBox.Multiline = true;
			this.LicenseTextBox.Name = "LicenseTextBox";
			this.LicenseTextBox.ReadOnly = true;
			this.LicenseTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.LicenseTextBox.Size = new System.Drawing.Size(406, 110);
			this.LicenseTextBox.TabIndex = 0;
			this.LicenseTextBox.TabStop = false;
			this.LicenseTextBox.Text = resources.GetString("LicenseTextBox.Text");
			this.LicenseTextBox.WordWrap = false;
			// 
			// Credits
			// 
			this.Credits.Controls.Add(CreditsView);
			this.Credits.Location = new System.Drawing.Point(12, 258);
			this.Credits.Name = "Credits";
			this.Credits.Size = new System.Drawing.Size(422, 105);
			this.Credits.TabIndex = 3;
			this.Credits.TabStop = false;
			this.Credits.Text = "Credits";
			// 
			// AboutDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(440, 368);
			this.Controls.Add(this.Credits);
			this.Controls.Add(this.License);
			this.Controls.Add(this.Info);
			this.Controls.Add(this.Version);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutDialog";
			this.Text = "About PassPort";
			this.Version.ResumeLayout(false);
			this.Version.PerformLayout();
			this.Info.ResumeLayout(false);
			this.Info.PerformLayout();
			this.License.ResumeLayout(false);
			this.License.PerformLayout();
			this.Credits.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
