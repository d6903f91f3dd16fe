using System;
using System.Collections.Generic;
using System.ComponentModel;

using SolmeRix.Collectors;

namespace SolmeRix
{
	/// <summary>
	/// Text messages with the sites of other workstations. SourceBucket adds a remote site when its
	/// link is ready and removes it when the link drops; text typed here goes to every site held.
	/// </summary>
	public class TextMessageRemoteSiteControl : TextMessageControl
	{
		private static TextMessageRemoteSiteControl instance;

		/// <summary>
		/// The one control of the program, made on first use (the main window shows it).
		/// </summary>
		public static TextMessageRemoteSiteControl Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new TextMessageRemoteSiteControl();
				}
				return instance;
			}
		}

		private List<GeoSourceRemoteSite> sites = new List<GeoSourceRemoteSite>();

		private System.ComponentModel.IContainer components;

		private TextMessageRemoteSiteControl()
		{
			InitializeComponent();
		}

		public void AddSite(GeoSourceRemoteSite site)
		{
			if (!this.sites.Contains(site))
			{
				this.sites.Add(site);
			}
		}

		public void RemoveSite(GeoSourceRemoteSite site)
		{
			this.sites.Remove(site);
		}

		/// <summary>
		/// Shows the text as received from the site: From is the site's number (the one its default
		/// name "Remote N" is made of) and the text is led by the site's name.
		/// </summary>
		public void ReceiveTextFromSite(GeoSourceRemoteSite site, string text)
		{
			TextMessage tm = new TextMessage()
			{
				Text = site.Name + "->" + text,
				From = 1000 * site.NetworkID + site.SourceID,
				TimeStamp = TimeSynchronizer.Now
			};
			this.AddReceivedTextMessage(tm);
		}

		protected override void SendTextMessage(TextMessage tm)
		{
			foreach (GeoSourceRemoteSite site in this.sites)
			{
				site.RemoteDF.SendTextMessage(tm.Text);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
	}
}
