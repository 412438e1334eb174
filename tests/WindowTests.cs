/*
 * Drives the configuration window, the about dialog and ForwardInfo's parsing and checks without a
 * user. ShowDialog hooks the form's Shown event, so the steps run inside the same modal loop that
 * Main starts. The steps set text boxes and click buttons by control name, and they must close the
 * form. Any exception is captured, the form is closed, and the exception is rethrown after
 * ShowDialog returns. ConfigPage saves to PassPortConfig.xml beside the test assembly, which the
 * first test deletes before it starts.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using System.Xml;
using NUnit.Framework;

namespace PassPort.Tests
{
	[TestFixture]
	public class WindowTests
	{
		static string ConfigFile
		{
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PassPortConfig.xml"); }
		}

		static T Find<T>(Form form, string name) where T : Control
		{
			// Controls.Find searches nested containers as well; indexing [0] throws
			// IndexOutOfRangeException when no control has that name.
			return (T) form.Controls.Find(name, true)[0];
		}

		static void Click(Form form, string button)
		{
			Find<Button>(form, button).PerformClick();
		}

		static void Fill(ConfigPage page, string sourceHost, string sourcePort, string targetHost, string targetPort, string proto)
		{
			Find<TextBox>(page, "SourceHost").Text = sourceHost;
			Find<TextBox>(page, "SourcePort").Text = sourcePort;
			Find<TextBox>(page, "TargetHost").Text = targetHost;
			Find<TextBox>(page, "TargetPort").Text = targetPort;
			Find<ComboBox>(page, "combo_protocol").Text = proto;
		}

		/// <summary>
		/// Shows the form modally, as Main does, and runs the steps once it is shown. The steps
		/// must close it; a form they leave open fails the test.
		/// </summary>
		static void ShowDialog(Form form, Action steps)
		{
			ExceptionDispatchInfo failure = null;
			// Shown fires once the form is displayed and its message loop is running, so the
			// clicks act as a user's would.
			form.Shown += delegate {
				try {
					steps();
					// A button that sets DialogResult ends a modal form, but the form stays
					// visible until this handler returns, so either condition means it was closed.
					Assert.IsTrue(!form.Visible || form.DialogResult != DialogResult.None, "the dialog is still open");
				} catch (Exception e) {
					// Capture keeps the original stack trace; closing the form lets ShowDialog
					// return so that the failure can be rethrown on the test thread.
					failure = ExceptionDispatchInfo.Capture(e);
					form.Close();
				}
			};
			form.ShowDialog();
			if (failure != null) {
				failure.Throw();
			}
		}

		[Test]
		public void ConfigPageAddsEditsRemovesAndSaves()
		{
			File.Delete(ConfigFile);
			ConfigPage page = new ConfigPage();
			ListBox forwards = page.GetForwardsList();
			bool addEnabledForBadPort = true;
			string populatedTargetPort = null;
			ShowDialog(page, delegate {
				// "90a2" is not a valid port, so AddButton must be disabled while it is entered.
				Fill(page, "", "9001", "127.0.0.1", "90a2", "tcp");
				addEnabledForBadPort = Find<Button>(page, "AddButton").Enabled;
				Fill(page, "", "9001", "127.0.0.1", "9002", "tcp");
				Click(page, "AddButton");
				Fill(page, "", "900", "127.0.0.1", "9004", "udp");
				Click(page, "AddButton");
				// Selecting the 9001 line fills the fields from it. Clicking Add with that line
				// selected replaces the forward rather than adding another, because the saved file
				// holds a single forward with target port 9005.
				forwards.SelectedIndex = forwards.FindString("9001");
				populatedTargetPort = Find<TextBox>(page, "TargetPort").Text;
				Find<TextBox>(page, "TargetPort").Text = "9005";
				Click(page, "AddButton");
				// FindString matches prefixes, so the trailing space selects the "900 ==>" line
				// and not the 9001 one.
				forwards.SelectedIndex = forwards.FindString("900 ");
				Click(page, "RemoveButton");
				Click(page, "OkButton");
			});
			Assert.IsFalse(addEnabledForBadPort);
			Assert.AreEqual("9002", populatedTargetPort);
			XmlDocument saved = new XmlDocument();
			saved.Load(ConfigFile);
			// The empty source host is saved with no address attribute on Source.
			Assert.AreEqual("<PassPort><Forward><Source port=\"9001\" /><Target address=\"127.0.0.1\" port=\"9005\" />" +
			                "<Protocol type=\"tcp\" /></Forward></PassPort>", saved.DocumentElement.OuterXml);

			// Reopened, it lists the saved forward and one without Protocol as TCP; a removal
			// closed with Cancel is not saved.
			File.WriteAllText(ConfigFile, saved.OuterXml.Replace("</PassPort>",
				"<Forward><Source port=\"9007\" /><Target address=\"127.0.0.1\" port=\"9008\" /></Forward></PassPort>"));
			ConfigPage reopened = new ConfigPage();
			object[] listed = null;
			ShowDialog(reopened, delegate {
				listed = new object[reopened.GetForwardsList().Items.Count];
				reopened.GetForwardsList().Items.CopyTo(listed, 0);
				reopened.GetForwardsList().SelectedIndex = 0;
				Click(reopened, "RemoveButton");
				Click(reopened, "CancelButton");
			});
			// The forward written without a Protocol element is listed as tcp.
			CollectionAssert.AreEqual(new object[] { "9001 ==> 127.0.0.1:9005 tcp", "9007 ==> 127.0.0.1:9008 tcp" }, listed);
			saved.Load(ConfigFile);
			Assert.AreEqual(2, saved.GetElementsByTagName("Forward").Count);
		}

		[Test]
		public void DisplayLineRoundTrips()
		{
			// The round trip shows that a display line without an interface starts with the port
			// and parses back to an empty interface.
			ForwardInfo plain = new ForwardInfo(new ForwardInfo("", "9001", "127.0.0.1", "9002", "udp").ToDisplayLine());
			Assert.IsNullOrEmpty(plain.GetSourceInterface());
			Assert.AreEqual("9001 ==> 127.0.0.1:9002 udp", plain.ToDisplayLine());
			ForwardInfo withInterface = new ForwardInfo("127.0.0.1:9001 ==> localhost:9002 tcp");
			Assert.AreEqual(new string[] { "127.0.0.1", "9001", "localhost", "9002", "tcp" },
			                new string[] { withInterface.GetSourceInterface(), withInterface.GetSourcePort(), withInterface.GetTargetHost(),
			                               withInterface.GetTargetPort(), withInterface.GetProto() });
			Assert.AreEqual("127.0.0.1:9001", withInterface.SourcePartDisplayLine());
			// A line without "==>" fails with IndexOutOfRangeException while it is split.
			Assert.Throws<IndexOutOfRangeException>(delegate { new ForwardInfo("9001 127.0.0.1:9002 tcp"); });
		}

		[Test]
		public void FieldRules()
		{
			// An empty source address is accepted, and Resolve maps it to all interfaces; a target
			// must have an address.
			Assert.IsTrue(ForwardInfo.ValidSourceAddress(""));
			Assert.IsFalse(ForwardInfo.ValidTargetAddress(""));
			foreach (string good in new string[] { "127.0.0.1", "my-host_1.example", "a" }) {
				Assert.IsTrue(ForwardInfo.ValidSourceAddress(good), good);
				Assert.IsTrue(ForwardInfo.ValidTargetAddress(good), good);
			}
			// A host may not start or end with a hyphen or dot, and may not contain an empty
			// label, a space or a colon.
			foreach (string bad in new string[] { ".host", "host-", "a..b", "a b", "a:b" }) {
				Assert.IsFalse(ForwardInfo.ValidSourceAddress(bad), bad);
				Assert.IsFalse(ForwardInfo.ValidTargetAddress(bad), bad);
			}
			Assert.IsTrue(ForwardInfo.ValidPort("8080"));
			Assert.IsFalse(ForwardInfo.ValidPort(""));
			Assert.IsFalse(ForwardInfo.ValidPort("80a"));
			Assert.IsTrue(ForwardInfo.ValidProto("tcp"));
			Assert.IsTrue(ForwardInfo.ValidProto("udp"));
			// Protocol names must be lowercase.
			Assert.IsFalse(ForwardInfo.ValidProto("TCP"));
			Assert.IsFalse(ForwardInfo.ValidProto(""));
		}

		[Test]
		public void AboutDialogHasItsResources()
		{
			using (AboutDialog about = new AboutDialog()) {
				// Each check loads something from the dialog's resources: the licence text, the
				// two credit images and the icon.
				StringAssert.Contains("licence", Find<TextBox>(about, "LicenseTextBox").Text);
				Assert.AreEqual(2, Find<ListView>(about, "CreditsView").LargeImageList.Images.Count);
				Assert.IsNotNull(about.Icon);
			}
		}
	}
}
