/*
 * An about dialog: the constructor builds the designer layout and shows the entry assembly's
 * version, then Load sets the caption and name label from resource strings. The links and button
 * start outside processes, and any launch failure is ignored.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using PDFSignCSFM.Properties;

namespace PDFSignCSFM
{

    public partial class FormInfo : Form
    {
      #region Constructors
      #region FormInfo()
      public FormInfo()
      {
        InitializeComponent();
        // Must follow InitializeComponent, which creates label_Version.
        this.label_Version.Text = "v " + MyVersion();
      }
      #endregion
      #endregion
  
      #region Private Methods (5)
      #region linkLabel_www_LinkClicked(..)
      private void linkLabel_www_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
      {
        try
        {
          String url = this.linkLabel_www.Text;
          // Only text starting with "http" or "www" is opened.
          if (url.StartsWith("http") || url.StartsWith("www"))
            Process.Start(url);
        }
        catch
        {}
      }
      #endregion

      #region MyVersion()
      static String MyVersion()
      {
        try
        {
          Assembly assembly = Assembly.GetEntryAssembly();
          return assembly?.GetName().Version.ToString(3);
        }
        catch
        {
          return "1.0.0";
        }
      }
      #endregion

      private void button_Activate_Click(object sender, EventArgs e)
      {
        try
        {
          // The path is resolved against the working directory, not the executable's folder.
          Process.Start(System.IO.Path.Combine(Environment.CurrentDirectory, "LicMan.exe"));
        }
        catch
        {
        }
      }

      private void Form_Info_Load(object sender, EventArgs e)
      {
        Text = Resources.About + " " + Resources.AppName;
        labelAppName.Text = Resources.AppName;
      }

      private void linkLabel_Mail_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
      {
        try
        {
          Process.Start("mailto:support@vendor.example");
        }
        catch
        { }
      }
      #endregion
    }
}
