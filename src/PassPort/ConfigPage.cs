/*
 * Edits port-forward entries stored in PassPortConfig.xml in the application's base directory. On
 * Load, LoadConfiguration turns each Forward element into a ForwardInfo and shows its display line
 * in the sorted Forwards list, which is the form's only working copy of the entries. Selecting an
 * entry copies its parts into the edit boxes, every edit runs ValidateAddresses to enable or
 * disable the add button, and CopyPortsToList turns the boxes back into a display line.
 * SaveListAndExit reparses every display line and rewrites the whole file before closing.
 */
namespace PassPort
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Xml;

	/// <summary>
	/// Port forwards configuration form.
	/// </summary>
	public class ConfigPage : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListBox Forwards;
		private System.Windows.Forms.Button AddButton;
		private System.Windows.Forms.Button RemoveButton;
		private System.Windows.Forms.Button OkButton;
		private System.Windows.Forms.GroupBox ForwardsFrame;
		private System.Windows.Forms.Button CancelButton;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox TargetPort;
		private System.Windows.Forms.TextBox TargetHost;
		private System.Windows.Forms.TextBox SourcePort;
		private System.Windows.Forms.TextBox SourceHost;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ComboBox combo_protocol;
		private System.Windows.Forms.Label label2;

		private System.ComponentModel.Container components = null;
       
		public ConfigPage()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Returns the live ListBox rather than a copy, so changes made through it change what
		/// SaveListAndExit writes.
		/// </summary>
		public ListBox GetForwardsList()
		{
			return Forwards;
		}



		/// <summary>
		/// Besides layout, this sets behaviour: AddButton starts disabled, the TextChanged of all
		/// four boxes and the protocol combo runs ValidateAddresses, and Forwards is Sorted, so new
		/// lines take their sorted place and indexes shift.
		/// </summary>
		private void InitializeComponent()
		{
			this.ForwardsFrame = new System.Windows.Forms.GroupBox();
			this.RemoveButton = new System.Windows.Forms.Button();
			this.Forwards = new System.Windows.Forms.ListBox();
			this.CancelButton = new System.Windows.Forms.Button();
			this.OkButton = new System.Windows.Forms.Button();
			this.AddButton = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.TargetPort = new System.Windows.Forms.TextBox();
			this.TargetHost = new System.Windows.Forms.TextBox();
			this.SourcePort = new System.Windows.Forms.TextBox();
			this.SourceHost = new System.Windows.Forms.TextBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.combo_protocol = new System.Windows.Forms.ComboBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label2 = new System.Windows.Forms.Label();
			this.ForwardsFrame.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.SuspendLayout();
			// 
			// ForwardsFrame
			// 
			this.ForwardsFrame.Controls.Add(this.RemoveButton);
			this.ForwardsFrame.Controls.Add(this.Forwards);
			this.ForwardsFrame.Location = new System.Drawing.Point(10, 9);
			this.ForwardsFrame.Name = "ForwardsFrame";
			this.ForwardsFrame.Size = new System.Drawing.Size(882, 241);
			this.ForwardsFrame.TabIndex = 0;
			this.ForwardsFrame.TabStop = false;
			this.ForwardsFrame.Text = "端口转发列表";
			// 
			// RemoveButton
			// 
			this.RemoveButton.Location = new System.Drawing.Point(10, 207);
			this.RemoveButton.Name = "RemoveButton";
			this.RemoveButton.Size = new System.Drawing.Size(67, 26);
			this.RemoveButton.TabIndex = 9;
			this.RemoveButton.Text = "删除";
			this.RemoveButton.Click += new System.EventHandler(this.RemoveEntry);
			// 
			// Forwards
			// 
			this.Forwards.ItemHeight = 12;
			this.Forwards.Location = new System.Drawing.Point(10, 17);
			this.Forwards.Name = "Forwards";
			this.Forwards.Size = new System.Drawing.Size(864, 184);
			this.Forwards.Sorted = true;
			this.Forwards.TabIndex = 8;
			this.Forwards.SelectedIndexChanged += new System.EventHandler(this.PopulateEditSection);
			// 
			// CancelButton
			// 
			this.CancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelButton.Location = new System.Drawing.Point(827, 269);
			this.CancelButton.Name = "CancelButton";
			this.CancelButton.Size = new System.Drawing.Size(57, 26);
			this.CancelButton.TabIndex = 7;
			this.CancelButton.Text = "取消";
			// 
			// OkButton
			// 
			this.OkButton.Location = new System.Drawing.Point(827, 302);
			this.OkButton.Name = "OkButton";
			this.OkButton.Size = new System.Drawing.Size(57, 25);
			this.OkButton.TabIndex = 6;
			this.OkButton.Text = "保存";
			this.OkButton.Click += new System.EventHandler(this.SaveListAndExit);
			// 
			// AddButton
			// 
			this.AddButton.Enabled = false;
			this.AddButton.Location = new System.Drawing.Point(708, 32);
			this.AddButton.Name = "AddButton";
			this.AddButton.Size = new System.Drawing.Size(94, 26);
			this.AddButton.TabIndex = 6;
			this.AddButton.Text = "新增/编辑";
			this.AddButton.Click += new System.EventHandler(this.CopyPortsToList);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(294, 32);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(38, 18);
			this.label1.TabIndex = 13;
			this.label1.Text = "==>>";
			// 
			// TargetPort
			// 
			this.TargetPort.Location = new System.Drawing.Point(195, 17);
			this.TargetPort.Name = "TargetPort";
			this.TargetPort.Size = new System.Drawing.Size(68, 21);
			this.TargetPort.TabIndex = 4;
			this.TargetPort.Text = "80";
			this.TargetPort.TextChanged += new System.EventHandler(this.ValidateAddresses);
			this.TargetPort.Enter += new System.EventHandler(this.ClearTextBox);
			// 
			// TargetHost
			// 
			this.TargetHost.Location = new System.Drawing.Point(342, 32);
			this.TargetHost.Name = "TargetHost";
			this.TargetHost.Size = new System.Drawing.Size(173, 21);
			this.TargetHost.TabIndex = 3;
			this.TargetHost.Text = "192.168.1.2";
			this.TargetHost.TextChanged += new System.EventHandler(this.ValidateAddresses);
			this.TargetHost.Enter += new System.EventHandler(this.ClearTextBox);
			// 
			// SourcePort
			// 
			this.SourcePort.Location = new System.Drawing.Point(208, 32);
			this.SourcePort.Name = "SourcePort";
			this.SourcePort.Size = new System.Drawing.Size(67, 21);
			this.SourcePort.TabIndex = 2;
			this.SourcePort.Text = "8080";
			this.SourcePort.TextChanged += new System.EventHandler(this.ValidateAddresses);
			this.SourcePort.Enter += new System.EventHandler(this.ClearTextBox);
			// 
			// SourceHost
			// 
			this.SourceHost.Location = new System.Drawing.Point(25, 32);
			this.SourceHost.Name = "SourceHost";
			this.SourceHost.Size = new System.Drawing.Size(173, 21);
			this.SourceHost.TabIndex = 1;
			this.SourceHost.Text = "本机的ip，不能为127.0.0.1";
			this.SourceHost.TextChanged += new System.EventHandler(this.ValidateAddresses);
			this.SourceHost.Enter += new System.EventHandler(this.ClearTextBox);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.TargetPort);
			this.groupBox2.Location = new System.Drawing.Point(332, 15);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(269, 52);
			this.groupBox2.TabIndex = 15;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "目标IP和端口";
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.combo_protocol);
			this.groupBox3.Controls.Add(this.label1);
			this.groupBox3.Controls.Add(this.TargetHost);
			this.groupBox3.Controls.Add(this.SourcePort);
			this.groupBox3.Controls.Add(this.SourceHost);
			this.groupBox3.Controls.Add(this.groupBox1);
			this.groupBox3.Controls.Add(this.groupBox2);
			this.groupBox3.Controls.Add(this.AddButton);
			this.groupBox3.Location = new System.Drawing.Point(11, 254);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(809, 83);
			this.groupBox3.TabIndex = 16;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "新增";
			// 
			// combo_protocol
			// 
			this.combo_protocol.FormattingEnabled = true;
			this.combo_protocol.Items.AddRange(new object[] {
            "tcp",
            "udp"});
			this.combo_protocol.Location = new System.Drawing.Point(608, 32);
			this.combo_protocol.Name = "combo_protocol";
			this.combo_protocol.Size = new System.Drawing.Size(80, 20);
			this.combo_protocol.TabIndex = 5;
			this.combo_protocol.SelectedIndexChanged += new System.EventHandler(this.combo_protocol_SelectedIndexChanged);
			this.combo_protocol.TextChanged += new System.EventHandler(this.ValidateAddresses);
			// 
			// groupBox1
			// 
			this.groupBox1.Location = new System.Drawing.Point(16, 15);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(268, 52);
			this.groupBox1.TabIndex = 14;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "本机IP和端口";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(18, 342);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(245, 12);
			this.label2.TabIndex = 17;
			this.label2.Text = "注意：新增端口映射后需要到主界面重启服务";
			// 
			// ConfigPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.ClientSize = new System.Drawing.Size(897, 386);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.groupBox3);
			this.Controls.Add(this.CancelButton);
			this.Controls.Add(this.ForwardsFrame);
			this.Controls.Add(this.OkButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConfigPage";
			this.Text = "端口映射配置";
			this.Load += new System.EventHandler(this.LoadConfiguration);
			this.ForwardsFrame.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.groupBox3.ResumeLayout(false);
			this.groupBox3.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		/// <summary>
		/// Builds the document from the display lines alone, so each line must parse back through
		/// the ForwardInfo string constructor. The file is overwritten, not merged, so entries
		/// removed from the list are gone from it.
		/// </summary>
		private void SaveListAndExit(object sender, EventArgs e)
		{
			XmlDocument doc = new XmlDocument();
			ForwardInfo f;

			XmlElement passportElement = doc.CreateElement("PassPort");

			for (int i = 0; i < Forwards.Items.Count; i++)
			{
				f = new ForwardInfo(Forwards.Items[i].ToString());

				XmlElement forward = doc.CreateElement("Forward");
				XmlElement source = doc.CreateElement("Source");
				XmlElement target = doc.CreateElement("Target");
                XmlElement protocol = doc.CreateElement("Protocol");

				// An empty source interface leaves the address attribute off; on load GetAttribute
				// returns an empty string for a missing attribute, so the entry comes back empty.
				if (! System.String.IsNullOrEmpty(f.GetSourceInterface()))
				{
					source.SetAttribute("address", f.GetSourceInterface());
				}
				source.SetAttribute("port", f.GetSourcePort());
				target.SetAttribute("address", f.GetTargetHost());
				target.SetAttribute("port", f.GetTargetPort());
                protocol.SetAttribute("type", f.GetProto());

				forward.AppendChild(source);
				forward.AppendChild(target);
                forward.AppendChild(protocol);
				passportElement.AppendChild(forward);

			}

			doc.AppendChild(passportElement);
			doc.Normalize();
            XmlWriter writer = XmlWriter.Create(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "\\PassPortConfig.xml");
			doc.Save(writer);
			writer.Close();
			this.Close();
		}

		private void RemoveEntry(object sender, EventArgs e)
		{
			// With nothing selected SelectedIndex is -1 and the click does nothing.
			int selectedIndex = this.GetForwardsList().SelectedIndex;
			if (selectedIndex >= 0)
			{
				this.GetForwardsList().Items.RemoveAt(selectedIndex);
			}
		}

		private void ClearTextBox(object sender, EventArgs e)
		{
			// Clears only known placeholder text, such as the SourceHost default set in
			// InitializeComponent; real values, including the TargetPort default 80, are kept when
			// the box gets focus.
			if (((TextBox) sender).Text.Equals("port") ||
				((TextBox) sender).Text.Equals("interface address") ||
				((TextBox) sender).Text.Equals("host address") ||
				((TextBox) sender).Text.Equals("本机的ip，不能为127.0.0.1"))
			{
				((TextBox) sender).Clear();
			}
		}

		private void CopyPortsToList(object sender, EventArgs e)
		{
			ListBox forwardsList = this.GetForwardsList();
			// Read from the boxes before the list changes, because removing the matching item can
			// fire SelectedIndexChanged, whose handler rewrites or clears these boxes.
			ForwardInfo proposedForwardInfo = new ForwardInfo(SourceHost.Text, SourcePort.Text, TargetHost.Text, TargetPort.Text, combo_protocol.Text);

			String sourcePartDisplayLine = proposedForwardInfo.SourcePartDisplayLine();
			// FindString does a case-insensitive prefix match; with the arrow after it, only an
			// existing entry with the same source part is replaced rather than duplicated. This is
			// how editing an entry works.
			int matchingIndex = forwardsList.FindString(sourcePartDisplayLine + " ==> ");
			if (matchingIndex >= 0)
			{
				forwardsList.Items.RemoveAt(matchingIndex);
			}

			forwardsList.Items.Add(proposedForwardInfo.ToDisplayLine());

			// Each assignment fires TextChanged, so ValidateAddresses runs again on the emptied
			// boxes.
			SourceHost.Text = "";
			SourcePort.Text = "";
			TargetHost.Text = "";
			TargetPort.Text = "";
         combo_protocol.Text = "";
		}

		private void PopulateEditSection(object sender, EventArgs e)
		{
			ForwardInfo info;
			int selectedIndex = ((ListBox) sender).SelectedIndex;
			if (selectedIndex >= 0)
			{
				// Items are stored as display-line strings, so the cast holds for every entry this
				// form adds.
				info = new ForwardInfo((string) ((ListBox) sender).Items[selectedIndex]);
				SourceHost.Text = info.GetSourceInterface();
				SourcePort.Text = info.GetSourcePort();
				TargetHost.Text = info.GetTargetHost();
				TargetPort.Text = info.GetTargetPort();
            combo_protocol.Text = info.GetProto();
			}
			else
			{
				// No selection, so the edit boxes are emptied.
				SourceHost.Text = "";
				SourcePort.Text = "";
				TargetHost.Text = "";
				TargetPort.Text = "";
            combo_protocol.Text = "";
			}
		}

		private void ValidateAddresses(object sender, EventArgs e)
		{
			// The add button is enabled only while all five fields pass ForwardInfo's checks; any
			// one failing disables it.
			if (ForwardInfo.ValidSourceAddress(SourceHost.Text) &&
				ForwardInfo.ValidPort(SourcePort.Text) &&
				ForwardInfo.ValidTargetAddress(TargetHost.Text) &&
                ForwardInfo.ValidPort(TargetPort.Text) &&
                ForwardInfo.ValidProto(combo_protocol.Text))
			{
				this.AddButton.Enabled = true;
			}
			else
			{
				this.AddButton.Enabled = false;
			}
		}

		private void LoadConfiguration(object sender, EventArgs e)
		{
			XmlDocument doc = new XmlDocument();
			// Keeps the loader from resolving external resources such as a referenced DTD.
			doc.XmlResolver = null;
			try
			{
				doc.Load(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "\\PassPortConfig.xml");
			}
			catch (System.IO.FileNotFoundException)
			{
				// A missing file leaves the list empty; the first save creates it.
				return;
			}

			// GetElementsByTagName searches all descendants of the root, not only its direct
			// children.
			XmlNodeList forwardsNodelist = doc.DocumentElement.GetElementsByTagName("Forward");

			for (int i = 0; i < forwardsNodelist.Count; i++)
			{
				XmlElement forward = (XmlElement) forwardsNodelist.Item(i);
				// Each Forward element is expected to hold Source and Target children; without
				// Protocol it is TCP, as for the service.
				XmlElement source = (XmlElement) forward.GetElementsByTagName("Source").Item(0);
				XmlElement target = (XmlElement) forward.GetElementsByTagName("Target").Item(0);
            XmlElement protocol = (XmlElement)forward.GetElementsByTagName("Protocol").Item(0);

				ForwardInfo info = new ForwardInfo(source.GetAttribute("address"), source.GetAttribute("port"),
												   target.GetAttribute("address"), target.GetAttribute("port"), protocol != null ? protocol.GetAttribute("type") : "tcp");
				Forwards.Items.Add(info.ToDisplayLine());
			}
		}

		private void combo_protocol_SelectedIndexChanged(object sender, EventArgs e)
		{
		
		}
	}
}
