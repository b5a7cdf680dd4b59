/*
 * Code-behind for a setup wizard's WPF pages and its main window. Most pages only load their
 * markup. The license and help pages each build one rich-text document per process from an RTF
 * resource string and hand that same document to every new page instance. The license page can
 * also print a copy of its text. The main window sets its title, moves when dragged with the left
 * button, and exposes its native handle to Windows Forms code.
 */
namespace Alrinor.Setup.Clm.Mba.UI
{
  using System;
  using System.IO;
  using System.Printing;
  using System.Resources;
  using System.Text;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Documents;
  using System.Windows.Interop;
  using System.Windows.Xps;

  //
  // WelcomePage
  //
  public partial class WelcomePage
  {
    public WelcomePage()
    {
      this.InitializeComponent();
    }
  }

  //
  // InstallPathPage
  //
  public partial class InstallPathPage
  {
    public InstallPathPage()
    {
      this.InitializeComponent();
    }
  }

  //
  // LicensePage
  //
  public partial class LicensePage
  {
    /// <summary>
    /// Built once by the static constructor and shared by every LicensePage instance. It stays
    /// empty when the resource is empty or RTF cannot be loaded.
    /// </summary>
    private static FlowDocument LicenseDocument { get; set; }

    static LicensePage()
    {
      CreateLicenseDocument();
    }

    public LicensePage()
    {
      this.InitializeComponent();

      var licenseDocument = LicenseDocument;
      // A FlowDocument can belong to only one RichTextBox, so an earlier page still holding it is
      // first given a blank document; without this the assignment below would throw.
      var previousOwner = licenseDocument.Parent as RichTextBox;
      if (previousOwner != null)
      {
        previousOwner.Document = new FlowDocument();
      }
      this.rtbLicense.Document = licenseDocument;
    }

    private static void CreateLicenseDocument()
    {
      var licenseDocument = new FlowDocument();
      var textRange = new TextRange(licenseDocument.ContentStart, licenseDocument.ContentEnd);
      var rtfLicense = global::Alrinor.Setup.Clm.Mba.UI.Resources.Strings.SoftwareLicenseAgreement;
      // When the range cannot load RTF, or the resource is null or empty, the document is left
      // empty instead of failing.
      if (textRange.CanLoad(DataFormats.Rtf) && !string.IsNullOrEmpty(rtfLicense))
      {
        using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(rtfLicense)))
        {
          textRange.Load(memoryStream, DataFormats.Rtf);
        }
      }

      LicenseDocument = licenseDocument;
    }

    #region Event handling

    private void PrintOnClick(object sender, RoutedEventArgs e)
    {
      var contentRange = new TextRange(this.rtbLicense.Document.ContentStart, this.rtbLicense.Document.ContentEnd);
      // The shown document is copied through a XAML round trip, so the page size and padding set
      // for printing never change the copy on screen.
      var memoryStream = new MemoryStream();
      contentRange.Save(memoryStream, DataFormats.Xaml);
      memoryStream.Position = 0;
      var fileCopy = new FlowDocument();
      var contentRangeCopy = new TextRange(fileCopy.ContentStart, fileCopy.ContentEnd);
      contentRangeCopy.Load(memoryStream, DataFormats.Xaml);
      PrintDocumentImageableArea imageableArea = null;

      // Lets the user pick a printer and fills imageableArea; if the choice is cancelled the
      // results are null and nothing is printed.
      XpsDocumentWriter xpsDocumentWriter = PrintQueue.CreateXpsDocumentWriter(ref imageableArea);

      if (xpsDocumentWriter != null && imageableArea != null)
      {
        var paginatorSource = ((IDocumentPaginatorSource)fileCopy).DocumentPaginator;
        paginatorSource.PageSize = new Size(imageableArea.MediaSizeWidth, imageableArea.MediaSizeHeight);
        // Each margin is the unprintable edge, but at least 20 units. For a media width of 816
        // with origin 48 and extent 720, the right margin is 816 - 768 = 48; with origin 0, the
        // left margin becomes 20.
        fileCopy.PagePadding = new Thickness(Math.Max(imageableArea.OriginWidth, 20),
          Math.Max(imageableArea.OriginHeight, 20),
          Math.Max(imageableArea.MediaSizeWidth - (imageableArea.OriginWidth + imageableArea.ExtentWidth), 20),
          Math.Max(imageableArea.MediaSizeHeight - (imageableArea.OriginHeight + imageableArea.ExtentHeight), 20));
        // An infinite column width keeps the text in a single column across the page.
        fileCopy.ColumnWidth = double.PositiveInfinity;
        xpsDocumentWriter.Write(paginatorSource);
      }
    }

    #endregion
  }

  //
  // ProgressPage
  //
  public partial class ProgressPage
  {
    public ProgressPage()
    {
      this.InitializeComponent();
    }
  }

  //
  // HelpPage
  //
  public partial class HelpPage
  {
    /// <summary>
    /// Shared like the license document, so every HelpPage shows the same instance, detached from
    /// its earlier owner in the constructor.
    /// </summary>
    private static FlowDocument HelpDocument { get; set; }

    static HelpPage()
    {
      CreateHelpDocument();
    }

    public HelpPage()
    {
      this.InitializeComponent();

      var usageDocument = HelpDocument;
      var previousOwner = usageDocument.Parent as RichTextBox;
      if (previousOwner != null)
      {
        previousOwner.Document = new FlowDocument();
      }
      this.rtbHelpCommandLines.Document = usageDocument;
    }

    private static void CreateHelpDocument()
    {
      var usageDocument = new FlowDocument();
      var textRange = new TextRange(usageDocument.ContentStart, usageDocument.ContentEnd);
      var rtfHelp = global::Alrinor.Setup.Clm.Mba.UI.Resources.Strings.HelpCommandLine;
      if (textRange.CanLoad(DataFormats.Rtf) && !string.IsNullOrEmpty(rtfHelp))
      {
        using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(rtfHelp)))
        {
          textRange.Load(memoryStream, DataFormats.Rtf);
        }
      }

      HelpDocument = usageDocument;
    }
  }
  //
  // CompletePage
  //
  public partial class CompletePage
  {
    public CompletePage()
    {
      this.InitializeComponent();
    }
  }

  //
  // UninstallPage
  //
  public partial class UninstallPage
  {
    public UninstallPage()
    {
      this.InitializeComponent();
    }
  }

  //
  // RootWindow
  //
  public partial class RootWindow : System.Windows.Forms.IWin32Window
  {
    public RootWindow()
    {
      this.InitializeComponent();

      // Set the window title
      this.Title = global::Alrinor.Setup.Clm.Mba.UI.Resources.Strings.WizardCaption;

      // Pressing the left button where the event reaches the window lets the user drag the whole
      // window.
      this.MouseLeftButtonDown += (s, e) => DragMove();
    }

    /// <summary>
    /// Lets Windows Forms calls that take an IWin32Window use this window as owner; the handle is
    /// zero until the native window exists.
    /// </summary>
    public IntPtr Handle
    {
      get
      {
        return new WindowInteropHelper(this).Handle;
      }
    }
  }
}
