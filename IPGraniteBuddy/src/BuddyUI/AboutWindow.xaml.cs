/*
 * Shows an About dialog whose text comes from the executing assembly's attributes and version,
 * plus an embedded RTF licence, all exposed through a private view model set as the DataContext.
 * The window also drives the software update button. The view model's UpdateButton starts from
 * BuddySettings' current SWUpdateState and is kept in step by a handler that is subscribed in the
 * constructor and removed when the window closes. A routed command starts either a download or an
 * install depending on that same state. UpdateButtonConverter turns the state into the button
 * caption, so the caption, enabled state and action all branch on the same update states.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using BuddyData;
using BuddyOperation;

namespace BuddyUI
{
  public partial class AboutWindow : Window
  {
    // ============================================================================================
    //                                            definition
    // ============================================================================================

    // ------------------------------------- view model -------------------------------------
    
    private sealed class ViewModel : BuddyViewModel
    {
      // window title
      private string window_title = String.Format("About {0}", AssemblyTitle);
      public string WindowTitle { get => window_title; set => setProperty(ref window_title, value); }

      // product name
      private string product_name = AssemblyProduct;
      public string ProductName { get => product_name; set => setProperty(ref product_name, value); }
      
      // buddy version
      private string version = String.Format("Version {0}", AssemblyVersion.Substring(0, AssemblyVersion.LastIndexOf('.')));
      public string Version { get => version; set => setProperty(ref version, value); }
      
      // copyright
      private string copyright = AssemblyCopyright;
      public string Copyright { get => copyright; set => setProperty(ref copyright, value); }
      
      // company name
      private string company_name = AssemblyCompany;
      public string CompanyName { get => company_name; set => setProperty(ref company_name, value); }
      
      // update button
      private BuddySettings.SWUpdateStates update_button = BuddySettings.Instance.SWUpdateState;
      public BuddySettings.SWUpdateStates UpdateButton { get => update_button; set => setProperty(ref update_button, value); }
      
      // licence text
      private string licence_text = "{\\rtf1\\ansi\\ansicpg1252\\deff0\\deflang7177\\deflangfe7177{\\fonttbl{\\f0\\fswiss\\fprq2\\fcharset0 Calibri;}{\\f1\\fnil\\fcharset2 Symbol;}}{\\colortbl ;\\red0\\green0\\blue255;}{\\*\\generator Msftedit 5.41.21.2510;}\\viewkind4\\uc1\\pard\\sa200\\sl240\\slmult1\\qc\\b\\f0\\fs28 Norrivan IP-Granite\\super TM\\nosupersub  Buddy\\par\\pard\\sl360\\slmult1\\qc\\fs24 License Agreement\\par\\pard\\sa200\\sl240\\slmult1\\qj\\b0\\fs20 Norrivan (Proprietary) Limited (\"Norrivan\") retains the ownership of the copyright and all other intellectual property rights in the enclosed IP-Granite Buddy software, which includes the application, libraries and user documentation associated with IP-Granite Buddy software. Upon acceptance of these terms and conditions by the user by clicking the \"I Agree\" button during install, this software is licensed to the user for use under the following conditions:\\par\\pard\\sl360\\slmult1\\qj\\b 1.  Permitted Uses\\par\\pard\\sa200\\sl240\\slmult1\\qj\\b0 User may:\\par1.1  use the IP-Granite Buddy software on any one computer; or\\par1.2  use the IP-Granite Buddy software on a network, file server or virtual disk, provided that access to the IP-Granite Buddy software is limited to one user and that the user has the original documentation and program disks pertaining to the IP-Granite Buddy software in his/her possession.\\par\\pard\\sl360\\slmult1\\qj\\b 2  Prohibited Uses\\par\\pard\\sa200\\sl240\\slmult1\\qj\\b0 User may not:\\par2.1  make copies of the documentation or application;\\par2.2  loan, rent, sub-license or otherwise transfer the IP-Granite Buddy software or the documentation, in any data storage medium; or\\par2.3  alter, modify or adapt the IP-Granite Buddy software or documentation, including, but not limited to, translating de-compiling, disassembling or creating adaptations of the IP-Granite Buddy software. \\par\\pard\\sl360\\slmult1\\qj\\b 3  Termination\\par\\pard\\sa200\\sl240\\slmult1\\qj\\b0 This license and the user's right to use the software will terminate automatically if the user fails to comply with any provision of this license.\\par\\pard\\sl360\\slmult1\\qj\\b 4  Warranty\\par\\pard\\sa200\\sl240\\slmult1\\qj\\b0 4.1  Norrivan warrants that the IP-Granite Buddy software will conform substantially to its published specifications and to the documentation.\\par4.2  Norrivan will replace defective media or documentation returned to it by the user within 30 (thirty) days of return thereof, together with proof of payment in respect of the IP-Granite Buddy software, if returned within 90 (ninety) days of date of payment.\\par\\pard\\sl360\\slmult1\\qj\\b 5  Limitation of Liability\\par\\pard\\sa200\\sl240\\slmult1\\qj\\b0 5.1  Save as provided above, Norrivan makes no warranty, either express or implied, with respect to the IP-Granite Buddy software or documentation, including the quality, performance or fitness for any particular purpose.\\par5.2  Norrivan will not be liable for any direct, indirect, special, incidental or consequential damages arising out of the use of, or inability to use, the IP-Granite Buddy software or documentation, whether advised of the likelihood of such damages or not.\\par5.3  Norrivan shall not be liable for any costs or damages incurred or suffered by the user, including, but not limited to, costs or damages arising from a loss of profits or revenue, loss of use of the IP-Granite Buddy software, loss of data, the cost of recovering IP-Granite Buddy software or data, or claims by third parties against either the user.\\par5.4  The warranty and remedies set out above are the only warranties and remedies provided in terms of this agreement and the user acknowledges that Norrivan provides no other warranties, whether oral, written, expressed or implied. No dealer, distributor, agent or employee of Norrivan is authorised to make or provide any additional representations or warranties. \\par\\pard\\sl360\\slmult1\\qc\\b\\fs24 Third-Party Components\\par\\pard\\sl240\\slmult1\\b0\\fs20 Norrivan IP-Granite\\'99 Buddy makes use of certain third-party libraries:\\par\\pard{\\pntext\\f1\\'B7\\tab}{\\*\\pn\\pnlvlblt\\pnf1\\pnindent0{\\pntxtb\\'B7}}\\fi-360\\li360\\sl240\\slmult1\\b OpenVPN\\b0 , OpenVPN Technologies Inc. {\\field{\\*\\fldinst{HYPERLINK \"www.openvpn.net/index.php/license.html\"}}{\\fldrslt{\\ul\\cf1 www.openvpn.net/index.php/license.html}}}\\f0\\fs20\\par\\b{\\pntext\\f1\\'B7\\tab}mbed TLS\\b0 , ARM Limited. {\\field{\\*\\fldinst{HYPERLINK \"www.apache.org/licenses/LICENSE-2.0\"}}{\\fldrslt{\\ul\\cf1 www.apache.org/licenses/LICENSE-2.0}}}\\f0\\fs20\\par\\b{\\pntext\\f1\\'B7\\tab}LZO\\b0 , Markus F.X.J. Oberhumer. {\\field{\\*\\fldinst{HYPERLINK \"www.oberhumer.com/opensource/lzo/lzodoc.php\"}}{\\fldrslt{\\ul\\cf1 www.oberhumer.com/opensource/lzo/lzodoc.php}}}\\f0\\fs20\\par}";
      public string LicenceText { get => licence_text; set => setProperty(ref licence_text, value); }

      // ------------------------------------- assembly information -------------------------------------

      private static T getAssemblyAttribute<T>() where T : Attribute
      {
        // Looks up attributes of type T declared directly on the executing assembly (inherit is
        // false) and returns the first one, or null when none is declared; each caller turns null
        // into its own fallback.
        object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(T), false);
        return attributes.Length > 0 ? (T)attributes[0] : null;
      }

      private static string AssemblyTitle
      {
        get
        {
          // The null-conditional yields null when the attribute is missing, which IsNullOrEmpty
          // treats the same as an empty title.
          string title = getAssemblyAttribute<AssemblyTitleAttribute>()?.Title;
          // CodeBase is a URI-style path, and only its last segment without the extension is kept;
          // for example, a path ending in Buddy.exe gives Buddy.
          return !String.IsNullOrEmpty(title) ? title : Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
        }
      }

      /// <summary>
      /// Version.ToString() lists the components that the assembly version defines, and the Version
      /// text above trims off the last of them.
      /// </summary>
      private static string AssemblyVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

      private static string AssemblyDescription => getAssemblyAttribute<AssemblyDescriptionAttribute>() is AssemblyDescriptionAttribute attribute ? attribute.Description : String.Empty;

      private static string AssemblyProduct => getAssemblyAttribute<AssemblyProductAttribute>() is AssemblyProductAttribute attribute ? attribute.Product : String.Empty;

      private static string AssemblyCopyright => getAssemblyAttribute<AssemblyCopyrightAttribute>() is AssemblyCopyrightAttribute attribute ? attribute.Copyright : String.Empty;

      private static string AssemblyCompany => getAssemblyAttribute<AssemblyCompanyAttribute>() is AssemblyCompanyAttribute attribute ? attribute.Company : String.Empty;

    } // ViewModel



    // ============================================================================================
    //                                           constructor
    // ============================================================================================

    // --------------------------------------- routed command ---------------------------------------

    public static RoutedCommand CmdUpdateBuddy = new RoutedCommand();

    // ------------------------------------- data reference -------------------------------------
    private readonly ViewModel view_model = new ViewModel();

    // ---------------------------------- window constructor ----------------------------------
    public AboutWindow()
    {
      // initialize main window
      this.InitializeComponent();

      // Bindings resolve their paths against this view model. The field initialiser has already
      // created it before the constructor body runs.
      this.DataContext = view_model; 

      // Subscribing to the BuddySettings singleton keeps this window reachable from it, which is
      // why windowClosing removes the same handler.
      BuddySettings.Instance.SWUpdateStateEvent += onSWUpdateStateEvent;

    }




    // ============================================================================================
    //                                         event handlers
    // ============================================================================================

    private void execUpdateBuddy(object sender, ExecutedRoutedEventArgs e)
    {
      // Acts on the live setting rather than on the view model's copy. Waiting starts a download,
      // and Downloaded starts installing with this window passed in; any other state, such as
      // NoUpdate or BusyDownloading, does nothing.
      switch (BuddySettings.Instance.SWUpdateState)
      {
        case BuddySettings.SWUpdateStates.Waiting:
          Update.StartDownload();
          break;

        case BuddySettings.SWUpdateStates.Downloaded:
           Update.StartUpdate(this);
          break;
      }
    }

    private void canexecUpdateBuddy(object sender, CanExecuteRoutedEventArgs e)
    {
      // Enabled only where execUpdateBuddy has an action: Waiting with a download possible, or
      // Downloaded. Waiting without a possible download stays disabled, which matches the "No
      // Update" caption that UpdateButtonConverter shows in that case.
      e.CanExecute = ((BuddySettings.Instance.SWUpdateState == BuddySettings.SWUpdateStates.Waiting) && Update.IsDownloadPossible()) || (BuddySettings.Instance.SWUpdateState == BuddySettings.SWUpdateStates.Downloaded);
    }

    private void windowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // Removes the handler added in the constructor, so the settings singleton stops pushing
      // state into this window once it is closing.
      BuddySettings.Instance.SWUpdateStateEvent -= onSWUpdateStateEvent;
    }

    private void onSWUpdateStateEvent(object sender, BuddySettings.SWUpdateStateEventArgs e)
    {
      // Copies the new state into the view model, so anything bound to UpdateButton, such as the
      // converter-driven caption, sees the change.
      view_model.UpdateButton = e.new_value;
    }

  } // class AboutWindow



  // ============================================================================================
  //                                         UpdateButtonConverter
  // ============================================================================================

  public sealed class UpdateButtonConverter : BuddyValueConverter
  {
    /// <summary>
    /// Maps an update state to the button caption. The cast unboxes value, so it throws if the
    /// bound value is not a SWUpdateStates. Waiting reads "Download Update" only when a download is
    /// possible, and a state not listed in the switch returns null.
    /// </summary>
    public override Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
    {
      BuddySettings.SWUpdateStates state = (BuddySettings.SWUpdateStates)value;

      switch (state)
      {
        case BuddySettings.SWUpdateStates.NoUpdate:
          return "No Update";

        case BuddySettings.SWUpdateStates.Waiting:
          return Update.IsDownloadPossible() ? "Download Update" : "No Update";

        case BuddySettings.SWUpdateStates.BusyDownloading:
          return "Downloading...";

        case BuddySettings.SWUpdateStates.Downloaded:
          return "Install Update";
      }

      return null;
    }

  } // class UpdateButtonConverter
} // namespace
