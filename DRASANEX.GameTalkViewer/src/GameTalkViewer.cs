/*
 * A tray-resident Windows Forms monitor that shows the connections, message traffic and
 * miscellaneous log lines reported by a game talk server, and lets the user start, stop or delete
 * two Windows services through sc.exe. Data arrives through one of two readers, chosen once in the
 * constructor. The named pipes reader calls string callbacks that run on the UI thread through a
 * captured SynchronizationContext. The file reader calls byte-array callbacks that decode ASCII.
 * Both paths end in the same parsers, which split on newlines and colons and fill three list
 * views, keeping traffic rows in a bounded backing list so that channel filtering can rebuild the
 * view. Menu handlers write settings to Configuration.Instance and keep their radio-style
 * checkmarks in step, and changing the server bitness or log transport removes the running server
 * so the new settings take effect.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Text;
using System.Diagnostics;
using System.Xml;
using DRASANEX.GameTalkMessages;

namespace DRASANEX.GameTalkViewer
{   
    public class GameTalkViewer : System.Windows.Forms.Form
    {

        /// <summary>
        /// ProcessMisc matches the first two prefixes at the start of a line, while
        /// ParseConfigurationLog searches for the IpAddress and Port tags anywhere inside a
        /// configuration line.
        /// </summary>
        private const string mCommentStartTag = "Comment:";       
        private const string mConfigurationTag = "Configuration:";
        private const string mConfigIpAddressTag = "IpAddress:";
        private const string mConfigPortNumTag = "Port:";

        /// <summary>
        /// Number of rows the message list view keeps after each traffic batch or filter rebuild;
        /// it is also the number of trailing lines ProcessTraffic reads from one batch.
        /// </summary>
        private const int MAX_LIST_VIEW_ITEMS_TO_DISPLAY = 100;
        /// <summary>
        /// Threshold for clearing the miscellaneous log and for trimming the traffic backing list.
        /// Both checks use '&gt;', so a collection can pass 500 entries before they act.
        /// </summary>
        private const int MAX_LIST_VIEW_ITEMS = 500;

        private System.Windows.Forms.NotifyIcon _NotifyIcon;
        private System.Windows.Forms.ContextMenu _ContextMenu;
        private System.Windows.Forms.MenuItem mMenuItemExit;
        private System.Windows.Forms.MenuItem mMenuItemShowViewer;
        private System.Windows.Forms.MenuItem mMenuItemDivider1;
        private System.Windows.Forms.MenuItem mMenuItemDivider2;
        private System.Windows.Forms.MenuItem mMenuItemGameTalkService;
        private System.Windows.Forms.MenuItem mMenuItemStart;
        private System.Windows.Forms.MenuItem mMenuItemStop;
        private System.Windows.Forms.ToolBar _ToolBar;
        private System.Windows.Forms.Panel _PanelContent;        
        private System.Windows.Forms.GroupBox mGroupBoxMiscLogs;
        private System.Windows.Forms.ListView mListViewMiscellanwousLog;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.GroupBox mGroupBoxMessageLogs;
        private System.Windows.Forms.ListView mListViewMessages;
        private System.Windows.Forms.ColumnHeader mColumnHeaderDirection;
        private System.Windows.Forms.ColumnHeader mColumnHeaderTarget;
        private System.Windows.Forms.ColumnHeader mColumnHeaderMessage;
        private System.Windows.Forms.GroupBox mGroupBoxActiveConnections;
        private System.Windows.Forms.ListView mListViewConnections;
        private System.Windows.Forms.ColumnHeader mColumnHeaderIpAddress;
        private System.Windows.Forms.ColumnHeader mColumnHeaderName;
        private System.Windows.Forms.ImageList _ImageList;
        private System.Windows.Forms.ToolBarButton _ToolBarButtonTargetManager;
        private System.Windows.Forms.ToolBarButton _ToolBarButtonClose;
        private System.Windows.Forms.ToolBarButton _ToolBarButtonRefresh;
        private System.Drawing.Icon _IconIdle = null;
        private System.Drawing.Icon _IconConnected = null;
        private System.Windows.Forms.MenuItem mMenuItemDelete;
        private System.Windows.Forms.StatusBar _StatusBar;
        private System.Windows.Forms.ToolBarButton _ToolBarButtonRefreshRate;
        private System.Windows.Forms.ContextMenu _ContextMenuRefreshRate;
        private System.Windows.Forms.MenuItem menuItem2;
        private System.Windows.Forms.MenuItem _MenuItemFast;
        private System.Windows.Forms.MenuItem _MenuItemMedium;
        private System.Windows.Forms.MenuItem _MenuItemSlow;
        private System.Windows.Forms.ToolBarButton _ToolBarButtonCapLogFileSize;
        private System.Windows.Forms.ContextMenu _CapLogFileSizeContextMenu;
        private System.Windows.Forms.MenuItem _DoNotCapLogFileSizeMenuItem;
        private System.Windows.Forms.MenuItem _CapLogFileSizeMenuItem;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.ColumnHeader mColumnHeaderPlatform;
        private System.Windows.Forms.ColumnHeader mColumnHeaderVersion;
        private System.Windows.Forms.ToolBarButton _ToolBarButtonDisplayMessages;
        private System.Windows.Forms.ContextMenu _DisplayMessageDetailsContextMenu;
        private System.Windows.Forms.MenuItem mDoNotParseMessageMenuItem;
        private System.Windows.Forms.MenuItem mParseMessageMenuItem;
        private System.Windows.Forms.MenuItem mDoNotDisplayMessagesMenuItem;
        private System.Windows.Forms.MenuItem mMenuItemFileTalkService;
        private System.Windows.Forms.MenuItem mMenuItemDeleteFileTalk;
        /// <summary>
        /// Installed server version text, read again each time the form's visibility changes.
        /// </summary>
        private string mServerVersionStr = null;
        private MenuItem _MenuItemNever;
        private MenuItem mMenuItemStartFileTalk;
        private MenuItem mMenuItemStopFileTalk;


        /// A string list of channels that have been received.
        private List<string> mReceivedChannels = new List<string>();

        /// A string list of channels that should be filtered, i.e. not shown in the UI.
        private List<string> mChannelsToIgnore = new List<string>();
        /// <summary>
        /// UI-thread context captured in the constructor, through which the named pipes callbacks
        /// Send their work. Because the field is static, the most recently constructed form's
        /// context is the one used.
        /// </summary>
        private static SynchronizationContext mUISynchronizationContext = null;

        /// <summary>
        /// Every traffic row in the order it was added, whether filtered out of the view or not.
        /// UpdateFilteredChannels rebuilds the message view from it, and AddTrafficMessageToUi caps
        /// its size.
        /// </summary>
        private List<ListViewItem> mListViewItems = new List<ListViewItem>();

        /// <summary>
        /// Decides whether AddMessageContent treats the fourth colon field as a channel name. It is
        /// set only in GameTalkViewer_VisibleChanged and stays false until that handler succeeds.
        /// </summary>
        private bool mServerIsAtLeast2_8_0 = false;
        private System.Windows.Forms.Splitter mTopBottomSplitter;
        private System.Windows.Forms.ToolBarButton _ToolBarButtonClear;
        private System.Windows.Forms.ToolBarButton _ToolBarButtonFilterChannels;
        private System.Windows.Forms.ColumnHeader mColumnHeaderSender;
        private System.Windows.Forms.ContextMenu mContextMenuFilterChannel;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MenuItem menuItem3;
        private System.Windows.Forms.MenuItem menuItem4;
        private System.Windows.Forms.MenuItem menuItem5;
        private System.Windows.Forms.MenuItem menuItem6;
        private System.Windows.Forms.ColumnHeader mColumnHeaderChannel;
        /// <summary>
        /// Host and port taken from the latest configuration log line by ParseConfigurationLog.
        /// They stay empty until such a line arrives and are shown in the status bar.
        /// </summary>
        private string mServerIpAddress = String.Empty;
        private string mServerPortNum = String.Empty;
        /// <summary>
        /// The constructor creates exactly one of these two readers, depending on
        /// Configuration.Instance.UseNamedPipes. The other stays null, and handlers test for null
        /// to tell which transport is in use.
        /// </summary>
        private FileIOReader mFileIOReader = null;
        private NamedPipesReader mNamedPipesReader = null;
        private System.Windows.Forms.ToolBarButton _ToolBarButtonNetworkConnectivitySensitive;
        private System.Windows.Forms.ContextMenu _ContextMenuConnectivitySensitive;
        private MenuItem _MenuItemShutdownBasedOnNetwork;
        private MenuItem _MenuItemNoShutdownIfNetworkLost;
        private System.Windows.Forms.ToolBarButton _ToolBarButtonSwitchServer;
        private System.Windows.Forms.ContextMenu _ContextMenuSwitchServer;
        private System.Windows.Forms.MenuItem _MenuItemUse64BitServer;
        private System.Windows.Forms.MenuItem _MenuItemUse32BitServer;
        private System.ComponentModel.IContainer components;
        private ToolBarButton _ToolBarButtonLogging;
        private ContextMenu _ContextMenuGTSLogging;
        private MenuItem _MenuItemNamedPipes;
        private MenuItem _MenuItemClassicFileIO;

        /// <summary>
        /// TraceListener that writes each WriteLine call as a timestamped LogEntry element in an
        /// indented XML file. The file is opened on first use, and every error is swallowed, so
        /// tracing never throws into the caller.
        /// </summary>
        public class LogManager : TraceListener
        {
            /// <summary>
            /// Null until the first successful open and again after Close. A failed open leaves it
            /// null, so the next WriteLine tries again.
            /// </summary>
            private XmlTextWriter mWriter = null;
            /// <summary>
            /// The name comes from the construction time in the form "[dd-MMMM-yyyy]hh-mm-ss" plus
            /// ".log". FileStream does not create the GameTalkServer folder, so if that folder is
            /// missing the open fails silently.
            /// </summary>
            private string mLoggingFile =
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GameTalkServer") +
                            @"\" +
                            DateTime.Now.ToString("[dd-MMMM-yyyy]hh-mm-ss") +
                            ".log";

            public override void WriteLine(string text)
            {
                try
                {
                    // The file is opened lazily, so a listener that never receives a line never
                    // creates a file.
                    if (mWriter == null)
                    {
                        FileStream fileStream;
                        try
                        {
                            // FileMode.Create truncates an existing file with the same name, and
                            // FileShare.Read lets other programs read the log while it is being
                            // written.
                            fileStream = new FileStream(mLoggingFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                            mWriter = new XmlTextWriter(fileStream, System.Text.Encoding.UTF8);
                            mWriter.Formatting = Formatting.Indented;
                            mWriter.IndentChar = '\t';
                            mWriter.Indentation = 1;
                            // The XML declaration and root Logging element are written once here,
                            // and Close ends them with WriteEndDocument.
                            mWriter.WriteStartDocument();
                            mWriter.WriteStartElement("Logging");
                        }
                        catch { 
                        }
                    }
                    if (mWriter != null)
                    {
                        mWriter.WriteStartElement("LogEntry");
                            mWriter.WriteAttributeString("time", DateTime.Now.ToString() );
                            mWriter.WriteString(text);
                        mWriter.WriteEndElement();
                        // Flushing after every entry keeps complete entries on disk even if the
                        // process ends without Close, although the root element is then left
                        // unclosed.
                        mWriter.Flush();
                    }
                }
                catch { 
                }
            }

            public override void Write(string text)
            {
            }

            /// <summary>
            /// Ends the root element and closes the file.
            /// </summary>
            public override void Close()
            {
                // A second Close finds mWriter null and does nothing. Because the field is reset,
                // a later WriteLine would reopen the same name with FileMode.Create and truncate
                // the earlier entries.
                if (mWriter != null)
                {
                    mWriter.WriteEndDocument();
                    mWriter.Close();
                    mWriter = null;
                }
            }
        }

        /// <summary>
        /// Sets the 32-bit and 64-bit menu checks from
        /// Configuration.Instance.Use32BitGameTalkServer, so exactly one is checked. It runs at
        /// startup and after each change.
        /// </summary>
        private void UpdateWhichBitSizeServerToUse()
        {
            if (Configuration.Instance.Use32BitGameTalkServer)
            {
                _MenuItemUse64BitServer.Checked = false;
                _MenuItemUse32BitServer.Checked = true;
            }
            else
            {
                _MenuItemUse64BitServer.Checked = true;
                _MenuItemUse32BitServer.Checked = false;
            }
        }

        /// <summary>
        /// Sets the Named Pipes and Classic File I/O checks from
        /// Configuration.Instance.UseNamedPipes, so exactly one is checked.
        /// </summary>
        private void UpdateNamedPipesMenuItems()
        {
            if (Configuration.Instance.UseNamedPipes)
            {
                _MenuItemNamedPipes.Checked = true;
                _MenuItemClassicFileIO.Checked = false;
            }
            else
            {
                _MenuItemNamedPipes.Checked = false;
                _MenuItemClassicFileIO.Checked = true;
            }
        }

        /// <summary>
        /// Order matters: the controls are built first, then the UI context is captured and the
        /// icons loaded, then settings are pushed into Configuration to match the designer checks,
        /// and finally the reader is created.
        /// </summary>
        public GameTalkViewer()
        {

            // This must run first, because every later step touches controls it creates.
            InitializeComponent();

            // Windows Forms installs its synchronization context when the first control is
            // created, so reading Current after InitializeComponent yields the UI-thread context
            // that the pipe callbacks depend on.
            mUISynchronizationContext = SynchronizationContext.Current;

            System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            
            // The tray icon switches between these two instances by reference comparison in
            // ShowNoClientsConnected and ShowSystemTrayIconAsConnected.
            _IconIdle = new System.Drawing.Icon(executingAssembly.GetManifestResourceStream("GameTalkViewer.Resources.Idle.ico"), 16, 16);
            _IconConnected = new System.Drawing.Icon(executingAssembly.GetManifestResourceStream("GameTalkViewer.Resources.Connected.ico"), 16, 16);

            TargetManager.Instance.Initialize();

            
            string versionStr = String.Empty;
            // Appends the assembly version to the window title; any failure leaves the title
            // unchanged.
            try
            {
                versionStr = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                this.Text = this.Text + " " + versionStr;
            }
            catch (Exception) 
            {
            }
            // These three calls match the designer's initial checks: Don't Parse Message Details,
            // Cap Log File Size, and Do not shutdown if network connection lost. Changing a
            // default here needs the matching Checked value in InitializeComponent changed too.
            Configuration.Instance.SetLoggingLevel( LoggingLevel.META_DATA );
            Configuration.Instance.SetLimitOnLogFileSize(true);
            Configuration.Instance.SetCheckNetworkConnectivity( false );
            // Bitness and transport are read from Configuration rather than forced, so these calls
            // correct the designer's default checks to the stored values.
            UpdateWhichBitSizeServerToUse();
            UpdateNamedPipesMenuItems();

            // The tray shows idle until a connection appears.
            _NotifyIcon.Icon = _IconIdle;

            // The pipes reader gets string callbacks wrapped to run on the UI thread, while the
            // file reader gets the form, layout helpers and byte-array callbacks. The choice is
            // fixed for this instance, since UpdateLogging later changes only the setting.
            if (Configuration.Instance.UseNamedPipes)
                mNamedPipesReader = new NamedPipesReader(mUISynchronizationContext,
                                                         new CommonCallbacks.ProcessMiscStringDelegate(ProcessMiscOnUiThread),
                                                         new CommonCallbacks.ProcessConnectionsStringDelegate(ProcessConnectionsOnUiThread),
                                                         new CommonCallbacks.ProcessTrafficStringDelegate(ProcessTrafficOnUiThread));
            else
                mFileIOReader = new FileIOReader(this,
                                                 new CommonCallbacks.SuspendLayoutOfPanelsDelegate(SuspendLayoutOfPanels),
                                                 new CommonCallbacks.ResumeLayoutOfPanelsDelegate(ResumeLayoutOfPanels),
                                                 new CommonCallbacks.HaveConnectionsDelegate(HaveConnections),
                                                 new CommonCallbacks.ShowNoClientsConnectedDelegate(ShowNoClientsConnected),
                                                 new CommonCallbacks.ProcessMiscDelegate(ProcessMisc),
                                                 new CommonCallbacks.ProcessConnectionsDelegate(ProcessConnections),
                                                 new CommonCallbacks.ProcessTrafficDelegate(ProcessTraffic));
        }

        /// <summary>
        /// The components container holds the NotifyIcon and ImageList, so disposing it also
        /// releases the tray icon.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-built layout: a tray icon with its context menu, a toolbar with drop-down
        /// menus, and three list views for connections, messages and miscellaneous lines.
        /// ToolBar_ButtonClick switches on the toolbar button Text values set here, and the
        /// constructor mirrors the Checked states set here into Configuration.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GameTalkViewer));
            this._NotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this._ContextMenu = new System.Windows.Forms.ContextMenu();
            this.mMenuItemShowViewer = new System.Windows.Forms.MenuItem();
            this.mMenuItemDivider1 = new System.Windows.Forms.MenuItem();
            this.mMenuItemGameTalkService = new System.Windows.Forms.MenuItem();
            this.mMenuItemStart = new System.Windows.Forms.MenuItem();
            this.mMenuItemStop = new System.Windows.Forms.MenuItem();
            this.mMenuItemDelete = new System.Windows.Forms.MenuItem();
            this.mMenuItemFileTalkService = new System.Windows.Forms.MenuItem();
            this.mMenuItemStartFileTalk = new System.Windows.Forms.MenuItem();
            this.mMenuItemStopFileTalk = new System.Windows.Forms.MenuItem();
            this.mMenuItemDeleteFileTalk = new System.Windows.Forms.MenuItem();
            this.mMenuItemDivider2 = new System.Windows.Forms.MenuItem();
            this.mMenuItemExit = new System.Windows.Forms.MenuItem();
            this._ToolBar = new System.Windows.Forms.ToolBar();
            this._ToolBarButtonTargetManager = new System.Windows.Forms.ToolBarButton();
            this._ToolBarButtonRefresh = new System.Windows.Forms.ToolBarButton();
            this._ToolBarButtonRefreshRate = new System.Windows.Forms.ToolBarButton();
            this._ContextMenuRefreshRate = new System.Windows.Forms.ContextMenu();
            this._MenuItemFast = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this._MenuItemMedium = new System.Windows.Forms.MenuItem();
            this._MenuItemSlow = new System.Windows.Forms.MenuItem();
            this._MenuItemNever = new System.Windows.Forms.MenuItem();
            this._ToolBarButtonCapLogFileSize = new System.Windows.Forms.ToolBarButton();
            this._CapLogFileSizeContextMenu = new System.Windows.Forms.ContextMenu();
            this._DoNotCapLogFileSizeMenuItem = new System.Windows.Forms.MenuItem();
            this._CapLogFileSizeMenuItem = new System.Windows.Forms.MenuItem();
            this._ToolBarButtonDisplayMessages = new System.Windows.Forms.ToolBarButton();
            this._DisplayMessageDetailsContextMenu = new System.Windows.Forms.ContextMenu();
            this.mParseMessageMenuItem = new System.Windows.Forms.MenuItem();
            this.mDoNotParseMessageMenuItem = new System.Windows.Forms.MenuItem();
            this.mDoNotDisplayMessagesMenuItem = new System.Windows.Forms.MenuItem();
            this._ToolBarButtonClear = new System.Windows.Forms.ToolBarButton();
            this._ToolBarButtonFilterChannels = new System.Windows.Forms.ToolBarButton();
            this.mContextMenuFilterChannel = new System.Windows.Forms.ContextMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.menuItem4 = new System.Windows.Forms.MenuItem();
            this.menuItem5 = new System.Windows.Forms.MenuItem();
            this.menuItem6 = new System.Windows.Forms.MenuItem();
            this._ToolBarButtonNetworkConnectivitySensitive = new System.Windows.Forms.ToolBarButton();
            this._ContextMenuConnectivitySensitive = new System.Windows.Forms.ContextMenu();
            this._MenuItemShutdownBasedOnNetwork = new System.Windows.Forms.MenuItem();
            this._MenuItemNoShutdownIfNetworkLost = new System.Windows.Forms.MenuItem();
            this._ToolBarButtonSwitchServer = new System.Windows.Forms.ToolBarButton();
            this._ContextMenuSwitchServer = new System.Windows.Forms.ContextMenu();
            this._MenuItemUse64BitServer = new System.Windows.Forms.MenuItem();
            this._MenuItemUse32BitServer = new System.Windows.Forms.MenuItem();
            this._ToolBarButtonLogging = new System.Windows.Forms.ToolBarButton();
            this._ContextMenuGTSLogging = new System.Windows.Forms.ContextMenu();
            this._MenuItemNamedPipes = new System.Windows.Forms.MenuItem();
            this._MenuItemClassicFileIO = new System.Windows.Forms.MenuItem();
            this._ToolBarButtonClose = new System.Windows.Forms.ToolBarButton();
            this._ImageList = new System.Windows.Forms.ImageList(this.components);
            this._PanelContent = new System.Windows.Forms.Panel();
            this.mTopBottomSplitter = new System.Windows.Forms.Splitter();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.mGroupBoxActiveConnections = new System.Windows.Forms.GroupBox();
            this.mListViewConnections = new System.Windows.Forms.ListView();
            this.mColumnHeaderIpAddress = new System.Windows.Forms.ColumnHeader();
            this.mColumnHeaderName = new System.Windows.Forms.ColumnHeader();
            this.mColumnHeaderPlatform = new System.Windows.Forms.ColumnHeader();
            this.mColumnHeaderVersion = new System.Windows.Forms.ColumnHeader();
            this.mGroupBoxMessageLogs = new System.Windows.Forms.GroupBox();
            this.mListViewMessages = new System.Windows.Forms.ListView();
            this.mColumnHeaderDirection = new System.Windows.Forms.ColumnHeader();
            this.mColumnHeaderSender = new System.Windows.Forms.ColumnHeader();
            this.mColumnHeaderTarget = new System.Windows.Forms.ColumnHeader();
            this.mColumnHeaderChannel = new System.Windows.Forms.ColumnHeader();
            this.mColumnHeaderMessage = new System.Windows.Forms.ColumnHeader();
            this.mGroupBoxMiscLogs = new System.Windows.Forms.GroupBox();
            this.mListViewMiscellanwousLog = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this._StatusBar = new System.Windows.Forms.StatusBar();
            this._PanelContent.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.mGroupBoxActiveConnections.SuspendLayout();
            this.mGroupBoxMessageLogs.SuspendLayout();
            this.mGroupBoxMiscLogs.SuspendLayout();
            this.SuspendLayout();
            // 
            // _NotifyIcon
            // 
            this._NotifyIcon.ContextMenu = this._ContextMenu;
            this._NotifyIcon.Text = "DRASANEX Game Talk Server";
            this._NotifyIcon.Visible = true;
            this._NotifyIcon.DoubleClick += new System.EventHandler(this.NotifyIcon_DoubleClick);
            // 
            // _ContextMenu
            // 
            this._ContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mMenuItemShowViewer,
            this.mMenuItemDivider1,
            this.mMenuItemGameTalkService,
            this.mMenuItemFileTalkService,
            this.mMenuItemDivider2,
            this.mMenuItemExit});
            // 
            // mMenuItemShowViewer
            // 
            this.mMenuItemShowViewer.Index = 0;
            this.mMenuItemShowViewer.Text = "Game Talk &Monitor ...";
            this.mMenuItemShowViewer.Click += new System.EventHandler(this.MenuItemShowViewer_Click);
            // 
            // mMenuItemDivider1
            // 
            this.mMenuItemDivider1.Index = 1;
            this.mMenuItemDivider1.Text = "-";
            // 
            // mMenuItemGameTalkService
            // 
            this.mMenuItemGameTalkService.Index = 2;
            this.mMenuItemGameTalkService.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mMenuItemStart,
            this.mMenuItemStop,
            this.mMenuItemDelete});
            this.mMenuItemGameTalkService.Text = "GameTalk Service";
            // 
            // mMenuItemStart
            // 
            this.mMenuItemStart.Index = 0;
            this.mMenuItemStart.Text = "Start";
            this.mMenuItemStart.Click += new System.EventHandler(this.MenuItemStart_Click);
            // 
            // mMenuItemStop
            // 
            this.mMenuItemStop.Index = 1;
            this.mMenuItemStop.Text = "Stop";
            this.mMenuItemStop.Click += new System.EventHandler(this.MenuItemStop_Click);
            // 
            // mMenuItemDelete
            // 
            this.mMenuItemDelete.Index = 2;
            this.mMenuItemDelete.Text = "Delete";
            this.mMenuItemDelete.Click += new System.EventHandler(this.MenuItemDelete_Click);
            // 
            // mMenuItemFileTalkService
            // 
            this.mMenuItemFileTalkService.Index = 3;
            this.mMenuItemFileTalkService.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mMenuItemStartFileTalk,
            this.mMenuItemStopFileTalk,
            this.mMenuItemDeleteFileTalk});
            this.mMenuItemFileTalkService.Text = "FileTalk Service";
            // 
            // mMenuItemStartFileTalk
            // 
            this.mMenuItemStartFileTalk.Index = 0;
            this.mMenuItemStartFileTalk.Text = "Start";
            this.mMenuItemStartFileTalk.Click += new System.EventHandler(this.mMenuItemStartFileTalk_Click);
            // 
            // mMenuItemStopFileTalk
            // 
            this.mMenuItemStopFileTalk.Index = 1;
            this.mMenuItemStopFileTalk.Text = "Stop";
            this.mMenuItemStopFileTalk.Click += new System.EventHandler(this.mMenuItemStopFileTalk_Click);
            // 
            // mMenuItemDeleteFileTalk
            // 
            this.mMenuItemDeleteFileTalk.Index = 2;
            this.mMenuItemDeleteFileTalk.Text = "Delete";
            this.mMenuItemDeleteFileTalk.Click += new System.EventHandler(this.mMenuItemDeleteFileTalk_Click);
            // 
            // mMenuItemDivider2
            // 
            this.mMenuItemDivider2.Index = 4;
            this.mMenuItemDivider2.Text = "-";
            // 
            // mMenuItemExit
            // 
            this.mMenuItemExit.Index = 5;
            this.mMenuItemExit.Text = "E&xit";
            this.mMenuItemExit.Click += new System.EventHandler(this.MenuItemExit_Click);
            // 
            // _ToolBar
            // 
            this._ToolBar.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
            this._ToolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
            this._ToolBarButtonTargetManager,
            this._ToolBarButtonRefresh,
            this._ToolBarButtonRefreshRate,
            this._ToolBarButtonCapLogFileSize,
            this._ToolBarButtonDisplayMessages,
            this._ToolBarButtonClear,
            this._ToolBarButtonFilterChannels,
            this._ToolBarButtonNetworkConnectivitySensitive,
            this._ToolBarButtonSwitchServer,
            this._ToolBarButtonLogging,
            this._ToolBarButtonClose});
            this._ToolBar.DropDownArrows = true;
            this._ToolBar.ImageList = this._ImageList;
            this._ToolBar.Location = new System.Drawing.Point(0, 0);
            this._ToolBar.Name = "_ToolBar";
            this._ToolBar.ShowToolTips = true;
            this._ToolBar.Size = new System.Drawing.Size(1282, 44);
            this._ToolBar.TabIndex = 5;
            this._ToolBar.TextAlign = System.Windows.Forms.ToolBarTextAlign.Right;
            this._ToolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.ToolBar_ButtonClick);
            // 
            // _ToolBarButtonTargetManager
            // 
            this._ToolBarButtonTargetManager.ImageIndex = 0;
            this._ToolBarButtonTargetManager.Name = "_ToolBarButtonTargetManager";
            this._ToolBarButtonTargetManager.Text = "Target Manager";
            // 
            // _ToolBarButtonRefresh
            // 
            this._ToolBarButtonRefresh.ImageIndex = 1;
            this._ToolBarButtonRefresh.Name = "_ToolBarButtonRefresh";
            this._ToolBarButtonRefresh.Text = "Refresh";
            // 
            // _ToolBarButtonRefreshRate
            // 
            this._ToolBarButtonRefreshRate.DropDownMenu = this._ContextMenuRefreshRate;
            this._ToolBarButtonRefreshRate.ImageIndex = 3;
            this._ToolBarButtonRefreshRate.Name = "_ToolBarButtonRefreshRate";
            this._ToolBarButtonRefreshRate.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
            this._ToolBarButtonRefreshRate.Text = "Refresh Rate";
            this._ToolBarButtonRefreshRate.ToolTipText = "Select refresh time";
            // 
            // _ContextMenuRefreshRate
            // 
            this._ContextMenuRefreshRate.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this._MenuItemFast,
            this.menuItem2,
            this._MenuItemMedium,
            this._MenuItemSlow,
            this._MenuItemNever});
            // 
            // _MenuItemFast
            // 
            this._MenuItemFast.Checked = true;
            this._MenuItemFast.Index = 0;
            this._MenuItemFast.Text = "Fast";
            this._MenuItemFast.Click += new System.EventHandler(this.RefreshMenuItem_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Index = 1;
            this.menuItem2.Text = "-";
            // 
            // _MenuItemMedium
            // 
            this._MenuItemMedium.Index = 2;
            this._MenuItemMedium.Text = "Medium";
            this._MenuItemMedium.Click += new System.EventHandler(this.RefreshMenuItem_Click);
            // 
            // _MenuItemSlow
            // 
            this._MenuItemSlow.Index = 3;
            this._MenuItemSlow.Text = "Slow";
            this._MenuItemSlow.Click += new System.EventHandler(this.RefreshMenuItem_Click);
            // 
            // _MenuItemNever
            // 
            this._MenuItemNever.Index = 4;
            this._MenuItemNever.Text = "Never";
            this._MenuItemNever.Click += new System.EventHandler(this.RefreshMenuItem_Click);
            // 
            // _ToolBarButtonCapLogFileSize
            // 
            this._ToolBarButtonCapLogFileSize.DropDownMenu = this._CapLogFileSizeContextMenu;
            this._ToolBarButtonCapLogFileSize.ImageIndex = 4;
            this._ToolBarButtonCapLogFileSize.Name = "_ToolBarButtonCapLogFileSize";
            this._ToolBarButtonCapLogFileSize.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
            this._ToolBarButtonCapLogFileSize.Text = "Log File Size";
            // 
            // _CapLogFileSizeContextMenu
            // 
            this._CapLogFileSizeContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this._DoNotCapLogFileSizeMenuItem,
            this._CapLogFileSizeMenuItem});
            // 
            // _DoNotCapLogFileSizeMenuItem
            // 
            this._DoNotCapLogFileSizeMenuItem.Index = 0;
            this._DoNotCapLogFileSizeMenuItem.Text = "Allow Log File to Grow Without Limit";
            this._DoNotCapLogFileSizeMenuItem.Click += new System.EventHandler(this._DoNotCapLogFileSizeMenuItem_Click);
            // 
            // _CapLogFileSizeMenuItem
            // 
            this._CapLogFileSizeMenuItem.Checked = true;
            this._CapLogFileSizeMenuItem.Index = 1;
            this._CapLogFileSizeMenuItem.Text = "Cap Log File Size";
            this._CapLogFileSizeMenuItem.Click += new System.EventHandler(this._CapLogFileSizeMenuItem_Click);
            // 
            // _ToolBarButtonDisplayMessages
            // 
            this._ToolBarButtonDisplayMessages.DropDownMenu = this._DisplayMessageDetailsContextMenu;
            this._ToolBarButtonDisplayMessages.ImageIndex = 5;
            this._ToolBarButtonDisplayMessages.Name = "_ToolBarButtonDisplayMessages";
            this._ToolBarButtonDisplayMessages.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
            this._ToolBarButtonDisplayMessages.Text = "Message Details";
            // 
            // _DisplayMessageDetailsContextMenu
            // 
            this._DisplayMessageDetailsContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mParseMessageMenuItem,
            this.mDoNotParseMessageMenuItem,
            this.mDoNotDisplayMessagesMenuItem});
            // 
            // mParseMessageMenuItem
            // 
            this.mParseMessageMenuItem.Index = 0;
            this.mParseMessageMenuItem.Text = "Parse Message Details";
            this.mParseMessageMenuItem.Click += new System.EventHandler(this.mParseMessageMenuItem_Click);
            // 
            // mDoNotParseMessageMenuItem
            // 
            this.mDoNotParseMessageMenuItem.Checked = true;
            this.mDoNotParseMessageMenuItem.Index = 1;
            this.mDoNotParseMessageMenuItem.Text = "Don\'t Parse Message Details";
            this.mDoNotParseMessageMenuItem.Click += new System.EventHandler(this.mDoNotParseMessageMenuItem_Click);
            // 
            // mDoNotDisplayMessagesMenuItem
            // 
            this.mDoNotDisplayMessagesMenuItem.Index = 2;
            this.mDoNotDisplayMessagesMenuItem.Text = "Don\'t Display Messages";
            this.mDoNotDisplayMessagesMenuItem.Click += new System.EventHandler(this.mDoNotDisplayMessagesMenuItem_Click);
            // 
            // _ToolBarButtonClear
            // 
            this._ToolBarButtonClear.ImageIndex = 6;
            this._ToolBarButtonClear.Name = "_ToolBarButtonClear";
            this._ToolBarButtonClear.Text = "Clear Logs";
            // 
            // _ToolBarButtonFilterChannels
            // 
            this._ToolBarButtonFilterChannels.DropDownMenu = this.mContextMenuFilterChannel;
            this._ToolBarButtonFilterChannels.ImageIndex = 8;
            this._ToolBarButtonFilterChannels.Name = "_ToolBarButtonFilterChannels";
            this._ToolBarButtonFilterChannels.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
            this._ToolBarButtonFilterChannels.Text = "Filter Channels";
            // 
            // mContextMenuFilterChannel
            // 
            this.mContextMenuFilterChannel.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem1,
            this.menuItem3,
            this.menuItem4,
            this.menuItem5,
            this.menuItem6});
            this.mContextMenuFilterChannel.Popup += new System.EventHandler(this.mContextMenuFilterChannel_Popup);
            // 
            // menuItem1
            // 
            this.menuItem1.Checked = true;
            this.menuItem1.Index = 0;
            this.menuItem1.Text = "Fast";
            // 
            // menuItem3
            // 
            this.menuItem3.Index = 1;
            this.menuItem3.Text = "-";
            // 
            // menuItem4
            // 
            this.menuItem4.Index = 2;
            this.menuItem4.Text = "Medium";
            // 
            // menuItem5
            // 
            this.menuItem5.Index = 3;
            this.menuItem5.Text = "Slow";
            // 
            // menuItem6
            // 
            this.menuItem6.Index = 4;
            this.menuItem6.Text = "Never";
            // 
            // _ToolBarButtonNetworkConnectivitySensitive
            // 
            this._ToolBarButtonNetworkConnectivitySensitive.DropDownMenu = this._ContextMenuConnectivitySensitive;
            this._ToolBarButtonNetworkConnectivitySensitive.ImageIndex = 9;
            this._ToolBarButtonNetworkConnectivitySensitive.Name = "_ToolBarButtonNetworkConnectivitySensitive";
            this._ToolBarButtonNetworkConnectivitySensitive.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
            this._ToolBarButtonNetworkConnectivitySensitive.Text = "Networking";
            this._ToolBarButtonNetworkConnectivitySensitive.ToolTipText = "Connectivity Sensitive: Should GameTalkServer shutdown if PC loses network connec" +
                "tion";
            // 
            // _ContextMenuConnectivitySensitive
            // 
            this._ContextMenuConnectivitySensitive.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this._MenuItemShutdownBasedOnNetwork,
            this._MenuItemNoShutdownIfNetworkLost});
            // 
            // _MenuItemShutdownBasedOnNetwork
            // 
            this._MenuItemShutdownBasedOnNetwork.Index = 0;
            this._MenuItemShutdownBasedOnNetwork.Text = "Shutdown if network connection lost";
            this._MenuItemShutdownBasedOnNetwork.Click += new System.EventHandler(this._MenuItemShutdownBasedOnNetwork_Click);
            // 
            // _MenuItemNoShutdownIfNetworkLost
            // 
            this._MenuItemNoShutdownIfNetworkLost.Checked = true;
            this._MenuItemNoShutdownIfNetworkLost.Index = 1;
            this._MenuItemNoShutdownIfNetworkLost.Text = "Do not shutdown if network connection lost";
            this._MenuItemNoShutdownIfNetworkLost.Click += new System.EventHandler(this._MenuItemNoShutdownIfNetworkLost_Click);
            // 
            // _ToolBarButtonSwitchServer
            // 
            this._ToolBarButtonSwitchServer.DropDownMenu = this._ContextMenuSwitchServer;
            this._ToolBarButtonSwitchServer.ImageIndex = 10;
            this._ToolBarButtonSwitchServer.Name = "_ToolBarButtonSwitchServer";
            this._ToolBarButtonSwitchServer.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
            this._ToolBarButtonSwitchServer.Text = "Switch Server";
            this._ToolBarButtonSwitchServer.ToolTipText = "Switch between 32 and 64 bit server";
            // 
            // _ContextMenuSwitchServer
            // 
            this._ContextMenuSwitchServer.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this._MenuItemUse64BitServer,
            this._MenuItemUse32BitServer});
            // 
            // _MenuItemUse64BitServer
            // 
            this._MenuItemUse64BitServer.Checked = true;
            this._MenuItemUse64BitServer.Index = 0;
            this._MenuItemUse64BitServer.Text = "64 bit GameTalkServer";
            this._MenuItemUse64BitServer.Click += new System.EventHandler(this._MenuItemUse64BitServer_Click);
            // 
            // _MenuItemUse32BitServer
            // 
            this._MenuItemUse32BitServer.Index = 1;
            this._MenuItemUse32BitServer.Text = "32 bit GameTalkServer";
            this._MenuItemUse32BitServer.Click += new System.EventHandler(this._MenuItemUse32BitServer_Click);
            // 
            // _ToolBarButtonLogging
            // 
            this._ToolBarButtonLogging.DropDownMenu = this._ContextMenuGTSLogging;
            this._ToolBarButtonLogging.ImageIndex = 11;
            this._ToolBarButtonLogging.Name = "_ToolBarButtonLogging";
            this._ToolBarButtonLogging.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
            this._ToolBarButtonLogging.Text = "Logging";
            this._ToolBarButtonLogging.ToolTipText = "In the past the GameTalkServer has logged messages using files - now named pipes " +
                "can be used";
            // 
            // _ContextMenuGTSLogging
            // 
            this._ContextMenuGTSLogging.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this._MenuItemNamedPipes,
            this._MenuItemClassicFileIO});
            // 
            // _MenuItemNamedPipes
            // 
            this._MenuItemNamedPipes.Checked = true;
            this._MenuItemNamedPipes.Index = 0;
            this._MenuItemNamedPipes.Text = "Named Pipes";
            this._MenuItemNamedPipes.Click += new System.EventHandler(this._MenuItemNamedPipes_Click);
            // 
            // _MenuItemClassicFileIO
            // 
            this._MenuItemClassicFileIO.Index = 1;
            this._MenuItemClassicFileIO.Text = "Classic File I/O";
            this._MenuItemClassicFileIO.Click += new System.EventHandler(this._MenuItemClassicFileIO_Click);
            // 
            // _ToolBarButtonClose
            // 
            this._ToolBarButtonClose.ImageIndex = 2;
            this._ToolBarButtonClose.Name = "_ToolBarButtonClose";
            this._ToolBarButtonClose.Text = "Close";
            // 
            // _ImageList
            // 
            this._ImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("_ImageList.ImageStream")));
            this._ImageList.TransparentColor = System.Drawing.Color.Transparent;
            this._ImageList.Images.SetKeyName(0, "");
            this._ImageList.Images.SetKeyName(1, "");
            this._ImageList.Images.SetKeyName(2, "");
            this._ImageList.Images.SetKeyName(3, "");
            this._ImageList.Images.SetKeyName(4, "edit.ico");
            this._ImageList.Images.SetKeyName(5, "table_sql_view.ico");
            this._ImageList.Images.SetKeyName(6, "window_new.ico");
            this._ImageList.Images.SetKeyName(7, "document_plain_new.ico");
            this._ImageList.Images.SetKeyName(8, "funnel_delete.ico");
            this._ImageList.Images.SetKeyName(9, "trafficlight_red.ico");
            this._ImageList.Images.SetKeyName(10, "Connected.ico");
            this._ImageList.Images.SetKeyName(11, "server_to_client.ico");
            // 
            // _PanelContent
            // 
            this._PanelContent.Controls.Add(this.mTopBottomSplitter);
            this._PanelContent.Controls.Add(this.splitContainer1);
            this._PanelContent.Controls.Add(this.mGroupBoxMiscLogs);
            this._PanelContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this._PanelContent.Location = new System.Drawing.Point(0, 44);
            this._PanelContent.Name = "_PanelContent";
            this._PanelContent.Size = new System.Drawing.Size(1282, 362);
            this._PanelContent.TabIndex = 6;
            // 
            // mTopBottomSplitter
            // 
            this.mTopBottomSplitter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.mTopBottomSplitter.Location = new System.Drawing.Point(0, 230);
            this.mTopBottomSplitter.Name = "mTopBottomSplitter";
            this.mTopBottomSplitter.Size = new System.Drawing.Size(1282, 3);
            this.mTopBottomSplitter.TabIndex = 8;
            this.mTopBottomSplitter.TabStop = false;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.mGroupBoxActiveConnections);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.mGroupBoxMessageLogs);
            this.splitContainer1.Size = new System.Drawing.Size(1282, 233);
            this.splitContainer1.SplitterDistance = 403;
            this.splitContainer1.TabIndex = 7;
            // 
            // mGroupBoxActiveConnections
            // 
            this.mGroupBoxActiveConnections.Controls.Add(this.mListViewConnections);
            this.mGroupBoxActiveConnections.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mGroupBoxActiveConnections.ForeColor = System.Drawing.Color.Blue;
            this.mGroupBoxActiveConnections.Location = new System.Drawing.Point(0, 0);
            this.mGroupBoxActiveConnections.Name = "mGroupBoxActiveConnections";
            this.mGroupBoxActiveConnections.Size = new System.Drawing.Size(403, 233);
            this.mGroupBoxActiveConnections.TabIndex = 4;
            this.mGroupBoxActiveConnections.TabStop = false;
            this.mGroupBoxActiveConnections.Text = "Active Connections";
            // 
            // mListViewConnections
            // 
            this.mListViewConnections.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.mColumnHeaderIpAddress,
            this.mColumnHeaderName,
            this.mColumnHeaderPlatform,
            this.mColumnHeaderVersion});
            this.mListViewConnections.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mListViewConnections.FullRowSelect = true;
            this.mListViewConnections.GridLines = true;
            this.mListViewConnections.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.mListViewConnections.LabelWrap = false;
            this.mListViewConnections.Location = new System.Drawing.Point(3, 17);
            this.mListViewConnections.Name = "mListViewConnections";
            this.mListViewConnections.Size = new System.Drawing.Size(397, 213);
            this.mListViewConnections.TabIndex = 0;
            this.mListViewConnections.UseCompatibleStateImageBehavior = false;
            this.mListViewConnections.View = System.Windows.Forms.View.Details;
            // 
            // mColumnHeaderIpAddress
            // 
            this.mColumnHeaderIpAddress.Text = "Ip Address";
            this.mColumnHeaderIpAddress.Width = 123;
            // 
            // mColumnHeaderName
            // 
            this.mColumnHeaderName.Text = "Name";
            this.mColumnHeaderName.Width = 110;
            // 
            // mColumnHeaderPlatform
            // 
            this.mColumnHeaderPlatform.Text = "Platform";
            this.mColumnHeaderPlatform.Width = 66;
            // 
            // mColumnHeaderVersion
            // 
            this.mColumnHeaderVersion.Text = "Version";
            // 
            // mGroupBoxMessageLogs
            // 
            this.mGroupBoxMessageLogs.Controls.Add(this.mListViewMessages);
            this.mGroupBoxMessageLogs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mGroupBoxMessageLogs.ForeColor = System.Drawing.Color.Blue;
            this.mGroupBoxMessageLogs.Location = new System.Drawing.Point(0, 0);
            this.mGroupBoxMessageLogs.Name = "mGroupBoxMessageLogs";
            this.mGroupBoxMessageLogs.Size = new System.Drawing.Size(875, 233);
            this.mGroupBoxMessageLogs.TabIndex = 5;
            this.mGroupBoxMessageLogs.TabStop = false;
            this.mGroupBoxMessageLogs.Text = "Messages Logs";
            // 
            // mListViewMessages
            // 
            this.mListViewMessages.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.mColumnHeaderDirection,
            this.mColumnHeaderSender,
            this.mColumnHeaderTarget,
            this.mColumnHeaderChannel,
            this.mColumnHeaderMessage});
            this.mListViewMessages.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mListViewMessages.FullRowSelect = true;
            this.mListViewMessages.GridLines = true;
            this.mListViewMessages.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.mListViewMessages.LabelWrap = false;
            this.mListViewMessages.Location = new System.Drawing.Point(3, 17);
            this.mListViewMessages.Name = "mListViewMessages";
            this.mListViewMessages.Size = new System.Drawing.Size(869, 213);
            this.mListViewMessages.TabIndex = 0;
            this.mListViewMessages.UseCompatibleStateImageBehavior = false;
            this.mListViewMessages.View = System.Windows.Forms.View.Details;
            this.mListViewMessages.RegionChanged += new System.EventHandler(this.mListViewMessages_RegionChanged);
            this.mListViewMessages.KeyDown += new System.Windows.Forms.KeyEventHandler(this.mListViewMessages_KeyDown);
            // 
            // mColumnHeaderDirection
            // 
            this.mColumnHeaderDirection.Text = "Direction";
            this.mColumnHeaderDirection.Width = 67;
            // 
            // mColumnHeaderSender
            // 
            this.mColumnHeaderSender.Text = "Sender";
            this.mColumnHeaderSender.Width = 89;
            // 
            // mColumnHeaderTarget
            // 
            this.mColumnHeaderTarget.Text = "Target";
            this.mColumnHeaderTarget.Width = 105;
            // 
            // mColumnHeaderChannel
            // 
            this.mColumnHeaderChannel.Text = "Channel";
            this.mColumnHeaderChannel.Width = 102;
            // 
            // mColumnHeaderMessage
            // 
            this.mColumnHeaderMessage.Text = "Message";
            this.mColumnHeaderMessage.Width = 432;
            // 
            // mGroupBoxMiscLogs
            // 
            this.mGroupBoxMiscLogs.Controls.Add(this.mListViewMiscellanwousLog);
            this.mGroupBoxMiscLogs.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.mGroupBoxMiscLogs.ForeColor = System.Drawing.Color.Blue;
            this.mGroupBoxMiscLogs.Location = new System.Drawing.Point(0, 233);
            this.mGroupBoxMiscLogs.Name = "mGroupBoxMiscLogs";
            this.mGroupBoxMiscLogs.Size = new System.Drawing.Size(1282, 129);
            this.mGroupBoxMiscLogs.TabIndex = 6;
            this.mGroupBoxMiscLogs.TabStop = false;
            this.mGroupBoxMiscLogs.Text = "Miscellaneous Logs";
            // 
            // mListViewMiscellanwousLog
            // 
            this.mListViewMiscellanwousLog.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.mListViewMiscellanwousLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mListViewMiscellanwousLog.FullRowSelect = true;
            this.mListViewMiscellanwousLog.GridLines = true;
            this.mListViewMiscellanwousLog.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.mListViewMiscellanwousLog.LabelWrap = false;
            this.mListViewMiscellanwousLog.Location = new System.Drawing.Point(3, 17);
            this.mListViewMiscellanwousLog.Name = "mListViewMiscellanwousLog";
            this.mListViewMiscellanwousLog.Size = new System.Drawing.Size(1276, 109);
            this.mListViewMiscellanwousLog.TabIndex = 0;
            this.mListViewMiscellanwousLog.UseCompatibleStateImageBehavior = false;
            this.mListViewMiscellanwousLog.View = System.Windows.Forms.View.Details;
            this.mListViewMiscellanwousLog.KeyDown += new System.Windows.Forms.KeyEventHandler(this.mListViewMiscellanwousLog_KeyDown);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Type";
            this.columnHeader1.Width = 98;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Message";
            this.columnHeader2.Width = 1069;
            // 
            // _StatusBar
            // 
            this._StatusBar.Location = new System.Drawing.Point(0, 406);
            this._StatusBar.Name = "_StatusBar";
            this._StatusBar.Size = new System.Drawing.Size(1282, 22);
            this._StatusBar.TabIndex = 7;
            this._StatusBar.Text = "Running Server *.*.*.*";
            // 
            // GameTalkViewer
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
            this.ClientSize = new System.Drawing.Size(1282, 428);
            this.ControlBox = false;
            this.Controls.Add(this._PanelContent);
            this.Controls.Add(this._ToolBar);
            this.Controls.Add(this._StatusBar);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(622, 314);
            this.Name = "GameTalkViewer";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Text = "Game Talk Monitor";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.GameTalkViewer_FormClosing);
            this.Load += new System.EventHandler(this.GameTalkViewer_Load);
            this.VisibleChanged += new System.EventHandler(this.GameTalkViewer_VisibleChanged);
            this._PanelContent.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.mGroupBoxActiveConnections.ResumeLayout(false);
            this.mGroupBoxMessageLogs.ResumeLayout(false);
            this.mGroupBoxMiscLogs.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        /*****************************************************************************/
        /*                              PRIVATE                                      */
        /*****************************************************************************/
        static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string name = args.Name;
            string nameWithComma = args.Name + ",";
            int nameEndPos = args.Name.IndexOf(',');
            if (nameEndPos != -1)
            {
                name = args.Name.Substring(0, nameEndPos);
                nameWithComma = args.Name.Substring(0, nameEndPos + 1);
            }

            // Matching on "Foo," rather than "Foo" keeps an already loaded "FooBar" from being
            // returned for "Foo". Version and culture are not compared, so any loaded version
            // satisfies the request.
            System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                if (assemblies[i].FullName.StartsWith(nameWithComma))
                {
                    return assemblies[i];
                }
            }

            System.Reflection.Assembly thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();

            // Embedded copies are looked up under the GameTalkViewer.Assemblies prefix, first with
            // the requested casing and then in lower case.
            Stream s = thisAssembly.GetManifestResourceStream("GameTalkViewer.Assemblies." + name + ".dll");
            if (s == null)
                s = thisAssembly.GetManifestResourceStream("GameTalkViewer.Assemblies." + name.ToLower() + ".dll");
            if (s != null)
            {
                // The whole resource is copied into a byte array and loaded from memory, so the
                // resulting assembly has no file location.
                byte[] buffer = new byte[s.Length];
                s.Read(buffer, 0, (int)s.Length);
                s.Close();
                return System.Reflection.Assembly.Load(buffer);
            }
            else
            {
                // Fall back to the primary interop assemblies folder.
                string rootPath = Path.GetPathRoot(Environment.SystemDirectory);
                // As a fallback, the path is built from the root of the system directory's drive.
                string pathToPIAInGac = rootPath + "Program Files\\Microsoft.NET\\Primary Interop Assemblies\\";
                if (File.Exists(pathToPIAInGac + name + ".dll"))
                {
                    return System.Reflection.Assembly.LoadFile(pathToPIAInGac + name + ".dll");
                }
            }
            // Returning null lets the runtime report the original load failure.
            return null;
        }
        /// <summary>
        /// Only the first argument is examined, with an exact, case-sensitive match. Any other
        /// input leaves the registry area unchanged.
        /// </summary>
        static void HandleCommandLineArguments(string[] args)
        {
            if (args.Length > 0)
            {
                if (args[0] == "-RunServerAsApp")
                    RegistrySettings.SetRegistryKeyAreaToCurrentUser();
            }
        }

        /// <summary>
        /// A single-threaded apartment is required by Windows Forms and by Clipboard.SetText in
        /// CopyTextFromListViewIntoClipboard.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // The resolver is registered before any other work, so assemblies needed while the
            // form is constructed can be served from embedded resources.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            HandleCommandLineArguments(args);

            // Visual styles must be enabled before any control is created, which is why this comes
            // before constructing the form.
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.DoEvents();
            // Run returns once the main form closes.
            System.Windows.Forms.Application.Run(new GameTalkViewer());

        }

        private void GameTalkViewer_Load(object sender, System.EventArgs e)
        {
            // Hiding on load keeps the program in the tray. The designer also starts the form
            // minimized and out of the taskbar, and the tray icon or its menu shows it again.
            Hide();
        }

        /// Updates the channel to ignore list, which is used to filter out messages.  The 
        /// reasoning is to filter specific channels that the user might not be interested
        /// in seeing/vieweing.
        private void UpdateChannelToIgnoreList()
        {
            // The menu is rebuilt on every popup, so the designer's placeholder items are replaced
            // and each Checked state comes from mChannelsToIgnore.
            mContextMenuFilterChannel.MenuItems.Clear();

            lock (mReceivedChannels)
            {
                // The current list of channels is, can exceed 10, so only the 10 most recently 
                // added channels will be displayed. 
                for (int index = mReceivedChannels.Count - 1; index >= 0; index--)
                {
                    // This keeps the ten newest channels, newest first. With 15 channels the loop
                    // starts at index 14 and breaks at index 4, so indices 14 down to 5 are shown.
                    if (index < mReceivedChannels.Count - 10)
                        break;

                    string channel = mReceivedChannels[index];
                    // Each item's Text is the channel name itself, which UpdateFilteredChannels
                    // uses as the key into mChannelsToIgnore.
                    EventHandler eventHandler = new EventHandler(UpdateFilteredChannels);
                    MenuItem menuItem = new MenuItem(channel, eventHandler);
                    menuItem.Checked = mChannelsToIgnore.Contains(channel);
                    mContextMenuFilterChannel.MenuItems.Add(menuItem);
                }
            }
        }

        private void NotifyIcon_DoubleClick(object sender, System.EventArgs e)
        {
            // Activate brings the window to the front; the tray menu's Show path does not call it.
            Show();
            Activate();
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
        }

        private void MenuItemShowViewer_Click(object sender, System.EventArgs e)
        {
            Show();
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
        }

        private void MenuItemStart_Click(object sender, System.EventArgs e)
        {
            // The service name "GameServer" is passed to sc.exe as its second argument.
            PerfomServiceAction("start", "GameServer");
        }

        private void MenuItemStop_Click(object sender, System.EventArgs e)
        {
            PerfomServiceAction("stop", "GameServer");
        }

        private void RemoveGameTalkServer()
        {
            // The stop runs before the delete. PerfomServiceAction waits for sc.exe to exit, so
            // the delete only starts after the stop command has finished.
            PerfomServiceAction( "stop", "GameServer" );
            PerfomServiceAction("delete", "GameServer");
        }

        private void MenuItemDelete_Click(object sender, System.EventArgs e)
        {
            string message = "Are you sure you want to delete the GameServer service?";
            DialogResult result = MessageBox.Show(message, "GameTalk Monitor",
                                                  MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (DialogResult.Yes == result)
            {
                RemoveGameTalkServer();

                // PerfomServiceAction reports no result, so this message follows any Yes answer.
                message = "GameServer service deleted.";
                MessageBox.Show(message, "GameTalk Monitor",
                                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        private void MenuItemExit_Click(object sender, System.EventArgs e)
        {
            // Only one reader exists, so the else-if stops whichever transport is in use before
            // the form closes.
            if (mNamedPipesReader != null)
                mNamedPipesReader.Active = false;
            else if (mFileIOReader != null)
                mFileIOReader.TimerEnabled = false;

            // Hiding the tray icon before Close removes it from the notification area straight
            // away.
            _NotifyIcon.Visible = false;
            Close();

            // If the pipe reader's threads are still alive after Close, Environment.Exit ends the
            // process with code 0 instead of leaving it to them.
            if( mNamedPipesReader != null && mNamedPipesReader.ThreadsAlive )
                Environment.Exit(0);
        }

        /// <summary>
        /// Performs the specified action that applies to the given service.
        /// </summary>
        /// <param name="action">Action to be taken, i.e. 'start', 'stop', and 'delete'</param>
        /// <param name="serviceName">Name of the service that the action should apply to.</param>
        private void PerfomServiceAction(string action, string serviceName)
        {
            // Runs a command such as "sc.exe stop GameServer" in a hidden window. The exit code is
            // not read, so success and failure look the same to callers.
            try
            {
                ProcessStartInfo procStartInfo = null;
                Process proc = null;

                procStartInfo = new ProcessStartInfo();
                procStartInfo.FileName = "sc.exe";

                // The action and service name are joined with a single space and not quoted.
                procStartInfo.Arguments = action + " " + serviceName;
                procStartInfo.WorkingDirectory = Application.LocalUserAppDataPath;
                procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                proc = System.Diagnostics.Process.Start( procStartInfo );
                // WaitForExit blocks the UI thread until sc.exe finishes. This is what gives the
                // stop-then-delete sequences their order.
                proc.WaitForExit();
                proc.Dispose();
            }
            catch {} // If the service is already in the desired state trying to change that state will throw an exception.. so ignore those exceptions.. since the service is already in the state the user desires.
        }

        private void mMenuItemDeleteFileTalk_Click(object sender, EventArgs e)
        {
            string message = "Are you sure you want to delete the FileTalk service?";
            DialogResult result = MessageBox.Show( message, "GameTalk Monitor", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (DialogResult.Yes == result)
            {
                // The same stop-then-delete sequence as RemoveGameTalkServer, applied to the
                // FileTalkServer service.
                PerfomServiceAction("stop", "FileTalkServer");
                PerfomServiceAction("delete", "FileTalkServer");

                message = "FileTalk service deleted.";
                MessageBox.Show(message, "GameTalk Monitor",
                                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        private void GameTalkViewer_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // This also hides the icon when the form closes by a route other than
            // MenuItemExit_Click.
            _NotifyIcon.Visible = false;
        }

        private void mMenuItemStartFileTalk_Click(object sender, EventArgs e)
        {
            PerfomServiceAction("start", "FileTalkServer");
        }

        private void mMenuItemStopFileTalk_Click(object sender, EventArgs e)
        {
            PerfomServiceAction("stop", "FileTalkServer");
        }

        private void mContextMenuFilterChannel_Popup(object sender, EventArgs e)
        {
            // Refreshes the channel list just before the filter menu opens, so channels received
            // since the last popup appear.
            UpdateChannelToIgnoreList();
        }

        private void mListViewMessages_RegionChanged(object sender, EventArgs e)
        {
            // This handler only writes a trace line.
            Trace.WriteLine("mListViewMessages_RegionChanged");

        }

        private void mListViewMessages_DrawItem( object sender, DrawListViewItemEventArgs e )
        {
            Trace.WriteLine("mListViewMessages_DrawItem");
        }

        private void CopyTextFromListViewIntoClipboard( ListView listView )
        {
            // With no selection, or a first row without cells, the clipboard is left untouched.
            if (listView.SelectedItems.Count == 0)
                return;

            if (listView.SelectedItems[0].SubItems.Count == 0)
                return;

            // The column count comes from the first selected row. Cells beyond that count in other
            // rows are appended without padding.
            int numberOfColumns = listView.SelectedItems[0].SubItems.Count;
            int[] maxColumnWidth = new int[numberOfColumns];

            // Determine the optimal width to display the content...
            int columnCount = 0;
            // Pads every cell to the longest text in its column. For selected rows "Sent","12" and
            // "Received","7", the widths are 8 and 2, so the first line becomes "Sent    |12|".
            foreach (ListViewItem lvi in listView.SelectedItems)
            {
                columnCount = 0;
                foreach (ListViewItem.ListViewSubItem subItem in lvi.SubItems)
                {
                    if ((maxColumnWidth.Length > columnCount) && (maxColumnWidth[columnCount] < subItem.Text.Length))
                        maxColumnWidth[columnCount] = subItem.Text.Length;

                    columnCount++;
                }
            }

            // Build a string containing the spaced output...
            StringBuilder contentBuffer = new StringBuilder();
            foreach (ListViewItem lvi in listView.SelectedItems)
            {
                columnCount = 0;
                foreach (ListViewItem.ListViewSubItem subItem in lvi.SubItems)
                {
                    contentBuffer.Append(subItem.Text);

                    int padding = (maxColumnWidth.Length > columnCount) ? maxColumnWidth[columnCount] - subItem.Text.Length : 0;
                    if (padding > 0)
                        contentBuffer.Append(' ', padding);
                    // Every cell, including the last in a row, is followed by "|".
                    contentBuffer.Append("|");

                    columnCount++;
                }
                contentBuffer.Append(Environment.NewLine);
            }
            
            // Clipboard.SetText rejects an empty string, but at least one "|" is always appended
            // once the guards pass.
            Clipboard.SetText(contentBuffer.ToString());    
        }

        private void mListViewMessages_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+C copies the selected rows; setting Handled stops the list view's default key
            // processing.
            if ((e.KeyCode == Keys.C) && (e.Control))
            {
                CopyTextFromListViewIntoClipboard(mListViewMessages);
                e.Handled = true;
            }
        }

        private void mListViewMiscellanwousLog_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.KeyCode == Keys.C) && (e.Control))
            {
                CopyTextFromListViewIntoClipboard(mListViewMiscellanwousLog);
                e.Handled = true;
            }
        }

        /// Toggles the shutdown based on network only menu items.
        private void _MenuItemShutdownBasedOnNetwork_Click(object sender, EventArgs e)
        {
            // The two network items act as a radio pair, and the checked one matches the value
            // passed to Configuration.
            _MenuItemShutdownBasedOnNetwork.Checked = true;
            _MenuItemNoShutdownIfNetworkLost.Checked = false;
            Configuration.Instance.SetCheckNetworkConnectivity( true );
        }

        /// Toggles the shutdown based on network only menu items.
        private void _MenuItemNoShutdownIfNetworkLost_Click(object sender, EventArgs e)
        {
            _MenuItemShutdownBasedOnNetwork.Checked = false;
            _MenuItemNoShutdownIfNetworkLost.Checked = true;
            Configuration.Instance.SetCheckNetworkConnectivity( false );
        }

        private void RemoveServerAndNotifyUser()
        {
            // The service is removed and any copy of the server running as an application is
            // killed, so nothing keeps running with the old settings. The message tells the user
            // that a GameTalk-enabled application must start it again.
            RemoveGameTalkServer();

            // Since we might be running in "application mode we also need to close the game talk server if it is running"..
            Process GameTalkServerProcess;
            try
            {
                // Failures while finding or killing the process are ignored, so the message below
                // is still shown.
                GameTalkServerProcess = Configuration.Instance.GameTalkServerRunningAsApplication();
                if (GameTalkServerProcess != null && !GameTalkServerProcess.HasExited)
                    GameTalkServerProcess.Kill();
            }
            catch { }

            string message = "GameTalk configuration updated!  You'll need to start a GameTalk enabled application for the changes to take effect.";
            MessageBox.Show(message, "GameTalk Monitor",
                            MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        private void ChangeGameTalkServerExecutableBitSize(bool use32Bit)
        {
            // The setting is stored first, because UpdateWhichBitSizeServerToUse reads it back to
            // set the checks before the server is removed.
            Configuration.Instance.Use32BitGameTalkServer = use32Bit;
            UpdateWhichBitSizeServerToUse();
            RemoveServerAndNotifyUser();
        }

        private void _MenuItemUse64BitServer_Click(object sender, EventArgs e)
        {
            // The 64-bit item passes false, meaning not 32-bit.
            ChangeGameTalkServerExecutableBitSize(false);
        }

        private void _MenuItemUse32BitServer_Click(object sender, EventArgs e)
        {
            ChangeGameTalkServerExecutableBitSize(true);
        }

        private void UpdateLogging( bool useNamedPipes )
        {
            // Only the setting and the server change; the reader created in the constructor stays
            // in use for this session.
            Configuration.Instance.UseNamedPipes = useNamedPipes;
            UpdateNamedPipesMenuItems();
            RemoveServerAndNotifyUser();
        }

        private void _MenuItemClassicFileIO_Click(object sender, EventArgs e)
        {
            // Both transport items call UpdateLogging, which stores the choice, refreshes the
            // checks and removes the server.
            UpdateLogging( false ); // Note: Use classic file I/O
        }

        private void _MenuItemNamedPipes_Click(object sender, EventArgs e)
        {
            UpdateLogging( true ); // Note: Use entirely present named pipes based approach
        }

        private void ProcessMiscOnUiThread(string text)
        {
            // Send blocks the calling thread until the UI thread has run the delegate, so the
            // caller does not continue until the rows are added.
            mUISynchronizationContext.Send(state =>
            {
                mListViewConnections.SuspendLayout();

                ProcessMisc(text);

                mListViewConnections.ResumeLayout();
            }, null);
        }

        /// <summary>
        /// Paired with ResumeLayoutOfPanels; the file reader receives both as callbacks to wrap its
        /// batches.
        /// </summary>
        private void SuspendLayoutOfPanels()
        {
            mListViewConnections.SuspendLayout();
            mListViewMessages.SuspendLayout();
            mListViewMiscellanwousLog.SuspendLayout();
        }

        private void ResumeLayoutOfPanels()
        {
            mListViewMiscellanwousLog.ResumeLayout();
            mListViewConnections.ResumeLayout();
            mListViewMessages.ResumeLayout();
        }

        /// <summary>
        /// Besides answering, this updates the tray icon. The empty case passes false, so the
        /// miscellaneous log is kept, unlike in ProcessConnectionsOnUiThread.
        /// </summary>
        private bool HaveConnections()
        {
            if (mListViewConnections.Items.Count > 0)
            {
                ShowSystemTrayIconAsConnected();
                return true;
            }
            else
            {
                ShowNoClientsConnected( false );
                return false;
            }
        }

        /// <summary>
        /// For "Configuration: IpAddress: host1 Port: 5000", the address is the trimmed text
        /// between the two tags, "host1", and the port is the trimmed rest of the line, "5000".
        /// </summary>
        public void ParseConfigurationLog(string line)
        {
            int ipAddressStartIndex = line.IndexOf(mConfigIpAddressTag);
            if (ipAddressStartIndex > -1)
            {
                int ipAddressIndex = ipAddressStartIndex + mConfigIpAddressTag.Length;
                if (ipAddressIndex < line.Length)
                {
                    int portNumStartIndex = line.IndexOf(mConfigPortNumTag);
                    // The first "Port:" must come after the address start. Otherwise the previous
                    // values are left unchanged.
                    if (portNumStartIndex > ipAddressIndex)
                    {
                        int portNumIndex = portNumStartIndex + mConfigPortNumTag.Length;
                        // At least one character must follow "Port:"; a line ending at the tag
                        // changes nothing.
                        if (portNumIndex < line.Length)
                        {
                            mServerIpAddress = line.Substring(ipAddressIndex, portNumStartIndex - ipAddressIndex).Trim();
                            mServerPortNum = line.Substring(portNumIndex).Trim();
                        }
                    }
                }
            }
        }

        private void ProcessMisc(string text)
        {
            // Splitting on '\n' leaves any '\r' at the end of a line, which the Trim calls remove.
            // The prefix checks run on the untrimmed line, so a leading space stops a match.
            string[] logs = text.Split('\n');

            // Scan the lines and find those that start with "Comment:" and add that to the log.
            foreach (string line in logs)
            {
                if (line.StartsWith(mCommentStartTag))
                {
                    ListViewItem comments = new ListViewItem();
                    comments.Text = "Comment";
                    // "Comment:  build ok" becomes a row with Type "Comment" and Message "build
                    // ok". Lines matching neither prefix are ignored.
                    comments.SubItems.Add(line.Substring(mCommentStartTag.Length).Trim());
                    mListViewMiscellanwousLog.Items.Add(comments);
                }
                else if (line.StartsWith(mConfigurationTag))
                {
                    ParseConfigurationLog(line.Trim());
                }
            }
        }

        private void ProcessMisc(byte[] miscBuffer)
        {
            if ((miscBuffer == null) || (miscBuffer.Length == 0))
            {
                return;
            }

            try
            {
                // Once the log holds more than 500 rows, it is cleared completely before the new
                // batch rather than trimmed.
                if (mListViewMiscellanwousLog.Items.Count > MAX_LIST_VIEW_ITEMS)
                    mListViewMiscellanwousLog.Items.Clear();

                // Convert the misc binary content back to a message format.
                string text = System.Text.Encoding.ASCII.GetString(miscBuffer);

                // ASCII decoding turns any byte above 127 into '?'. Any exception is swallowed, so
                // a bad batch adds nothing.
                ProcessMisc(text);
            }
            catch { }
        }

        private void ProcessConnections(string text)
        {
            string[] connections = text.Split('\n');
            foreach (string connection in connections)
            {
                // "Connection: host1:5000" splits into "Connection", " host1" and "5000", giving
                // the key "host1:5000". Name, platform and version hold placeholders until a
                // TargetName line arrives, and a repeated Connection line adds a second row.
                if (connection.StartsWith("Connection:"))
                {
                    // 0   = "Connection:",
                    // 1   = IP Address
                    // 2   = Port
                    string[] ipAndPort = connection.Split(':');

                    ListViewItem lvi = new ListViewItem();
                    // A line with fewer than three colon fields throws here; the byte-array
                    // overload catches this and shows it in a message box.
                    lvi.Text = ipAndPort[1].Trim() + ":" + ipAndPort[2].Trim();
                    lvi.SubItems.Add("<name>");
                    lvi.SubItems.Add("<platform>");
                    lvi.SubItems.Add("<version>");

                    // Add it...
                    mListViewConnections.Items.Add(lvi);
                }
                else if (connection.StartsWith("Disconnection:"))
                {
                    // 0   = "Disconnection:",
                    // 1   = IP Address
                    // 2   = Port
                    string[] ipAndPort = connection.Split(':');

                    // Rows are matched by exact text against the same "address:port" key used when
                    // they were added.
                    string lookingForStr = ipAndPort[1].Trim() + ":" + ipAndPort[2].Trim();
                    foreach (Object foundObj in mListViewConnections.Items)
                    {
                        ListViewItem foundLVI = (ListViewItem)foundObj;
                        if (foundLVI.Text.Equals(lookingForStr))
                        {
                            mListViewConnections.Items.Remove(foundLVI);
                        }
                    }
                }
                else if (connection.StartsWith("TargetName:"))
                {
                    // 0   = "TargetName:",
                    // 1   = IP Address
                    // 2   = Port
                    // 3   = The name of the target/client
                    // sometimes
                    // 4   = Platform
                    // 5   = Version
                    string[] ipAndPort = connection.Split(':');

                    // For "TargetName: host1:5000:Box:PC:1.2", the name becomes "Box". Platform
                    // "PC" and version "1.2" are set only when the line has at least six colon
                    // fields.
                    string lookingForStr = ipAndPort[1].Trim() + ":" + ipAndPort[2].Trim();
                    foreach (Object foundObj in mListViewConnections.Items)
                    {
                        ListViewItem foundLVI = (ListViewItem)foundObj;
                        if (foundLVI.Text.Equals(lookingForStr))
                        {
                            // Update the name..
                            foundLVI.SubItems[1].Text = ipAndPort[3].Trim();

                            if (ipAndPort.Length >= 6)
                            {
                                foundLVI.SubItems[2].Text = ipAndPort[4].Trim();
                                foundLVI.SubItems[3].Text = ipAndPort[5].Trim();
                            }
                        }
                    }
                }
            }
        }

        private void ProcessConnectionsOnUiThread(string text)
        {
            mUISynchronizationContext.Send(state =>
            {
                mListViewConnections.SuspendLayout();    

                ProcessConnections( text );

                // An empty list calls ShowNoClientsConnected(true), which also clears the message
                // view and the miscellaneous log.
                if (mListViewConnections.Items.Count == 0)
                    ShowNoClientsConnected(true);
                else if (mListViewConnections.Items.Count > 0)
                    ShowSystemTrayIconAsConnected();

                mListViewConnections.ResumeLayout();
            }, null);            
        }

        /// <summary>
        /// Unlike the misc and traffic overloads, which swallow errors, this one shows any parse
        /// exception with its stack trace in a message box.
        /// </summary>
        private void ProcessConnections(byte[] connectionsBuffer)
        {
            if ((connectionsBuffer == null) || (connectionsBuffer.Length == 0))
            {
                return;
            }

            try
            {
                // Convert the connections binary content back to a message format.
                string text = System.Text.Encoding.ASCII.GetString(connectionsBuffer);

                ProcessConnections( text );
            }
            catch (Exception exception)
            {
                MessageBox.Show("Error parsing log !!!" + Environment.NewLine + exception.Message + Environment.NewLine + exception.StackTrace);
            }
        }

        private void RegisterChannelInUi(string channelName)
        {
            // Channels are kept in first-seen order without duplicates, and the list never
            // shrinks. The lock is shared with UpdateChannelToIgnoreList.
            lock (mReceivedChannels)
            {
                if (!mReceivedChannels.Contains(channelName))
                    mReceivedChannels.Add(channelName);
            }
        }

        private void AddListViewItemToUi(ListViewItem item, string channel)
        {
            // Ignored channels are left out of the view only. AddTrafficMessageToUi still stores
            // the row in mListViewItems, so unchecking the channel brings it back on rebuild.
            lock (mChannelsToIgnore)
            {
                if (!mChannelsToIgnore.Contains(channel))
                    mListViewMessages.Items.Add(item);
            }
        }

        private void AddTrafficMessageToUi( ListViewItem item, string channel )
        {
            // A row without a channel bypasses the ignore list.
            if (channel != null)
            {
                AddListViewItemToUi(item, channel);
            }
            else
            {
                mListViewMessages.Items.Add(item);
            }

            // The check runs before the add. At 501 rows, the first is removed, leaving 500, and
            // the new row makes 501 again, so the list never holds more than 501.
            if (mListViewItems.Count > MAX_LIST_VIEW_ITEMS)
                mListViewItems.RemoveAt(0);            
            mListViewItems.Add(item);
        }

        // 0 = "Message(Received|Sent)"
        // 1 = UID
        // 2 = Message Type
        // 3 = (Optional) Channel Name - if this is not present $messageData[3] actually contains "Full Message Bytes"
        // entireMessage = The entire message to use in case we fail to split the string up properly.
        // messageData = The message tokenized
        private void AddMessageContent(ListViewItem item, string entireMessage, string[] messageData)
        {
            // lengthCounter is the character offset where the free message text begins. It is
            // rebuilt from the token lengths plus one for each colon removed by Split, so colons
            // inside the message text survive.
            int lengthCounter = 0;
            string channel = null;

            // A fourth field ending in "Full Message Bytes" means there is no channel, so such
            // lines take the else branch even on newer servers.
            if ((mServerIsAtLeast2_8_0) && (messageData.Length >= 4) && !messageData[3].EndsWith("Full Message Bytes"))
            {
                // With a channel, field 1 goes into the Sender column and field 2 into the Target
                // column.
                item.SubItems.Add(messageData[1].Trim());
                item.SubItems.Add(messageData[2]);

                channel = messageData[3];

                RegisterChannelInUi(channel);

                item.SubItems.Add(channel);
                // For "MessageSent:12:Ping:Chat:hello:world", the offset is 11+1+2+1+4+1+4+1 = 25,
                // so the Message cell is "hello:world".
                lengthCounter = messageData[0].Length + 1 + messageData[1].Length + 1 + messageData[2].Length + 1 + messageData[3].Length + 1;
            }
            else
            {
                item.SubItems.Add("");
                item.SubItems.Add(messageData[1].Trim());
                // Without a channel, the Sender and Channel cells are empty and field 1 goes into
                // Target. Both branches add three cells, so SubItems[3], the Channel cell, always
                // exists for UpdateFilteredChannels.
                item.SubItems.Add("");

                // For "MessageSent:12:rest", the offset is 11+1+2+1 = 15, so the Message cell is
                // "rest".
                lengthCounter = messageData[0].Length + 1 + messageData[1].Length + 1;
            }

            // Add the rest of the message to the traffic item...
            if (lengthCounter < entireMessage.Length)
            {
                // If nothing follows the offset, the row has no Message cell.
                item.SubItems.Add(entireMessage.Substring(lengthCounter).Trim());
            }

            AddTrafficMessageToUi(item, channel);
        }

        private bool ProcessTraffic(string text)
        {
            // Only the last 100 lines of a batch are read. For 250 lines, reading starts at index
            // 150. A trailing empty string left by a final '\n' counts toward those 100.
            bool largeAmountOfDataToRead = false;

            string[] lines = text.Split('\n');
            int readIndex = 0;
            if (lines.Length > MAX_LIST_VIEW_ITEMS_TO_DISPLAY)
            {
                largeAmountOfDataToRead = true;
                readIndex = lines.Length - MAX_LIST_VIEW_ITEMS_TO_DISPLAY;
            }
            for (; readIndex < lines.Length; readIndex++)
            {
                string line = lines[readIndex];
                // Lines starting with neither prefix are split but otherwise ignored.
                string[] tokenizedMessage = line.Split(':');

                if (line.StartsWith("MessageReceived:"))
                {
                    ListViewItem lvi = new ListViewItem();
                    lvi.Text = "Received";
                    AddMessageContent(lvi, line, tokenizedMessage);
                }
                else if (line.StartsWith("MessageSent:"))
                {
                    ListViewItem lvi = new ListViewItem();
                    lvi.Text = "Sent";
                    AddMessageContent(lvi, line, tokenizedMessage);
                }

            }

            // Drops the oldest rows until 100 remain; when there are fewer, the count is negative
            // and nothing is removed.
            int numListViewItemsToRemove = mListViewMessages.Items.Count - MAX_LIST_VIEW_ITEMS_TO_DISPLAY;
            for (int i = 0; i < numListViewItemsToRemove; i++)
                mListViewMessages.Items.RemoveAt(0);

            // True tells the reader that this batch held more than 100 lines and the earlier ones
            // were skipped.
            return largeAmountOfDataToRead;
        }

        private bool ProcessTrafficOnUiThread(string text)
        {
            bool readLargeAmountOfData = false;

            // Because Send is synchronous, readLargeAmountOfData has been assigned by the time the
            // method returns it.
            mUISynchronizationContext.Send(state =>
            {
              mListViewConnections.SuspendLayout();

              readLargeAmountOfData = ProcessTraffic( text );

              mListViewConnections.ResumeLayout();
            }, null);

            return readLargeAmountOfData;
        }

        private bool ProcessTraffic(byte[] trafficBuffer)
        {
            bool largeAmountOfDataToRead = false;

            // A null or empty buffer returns false without touching the view.
            if ((trafficBuffer == null) || (trafficBuffer.Length == 0))
                return largeAmountOfDataToRead;

            try
            {
                // Convert the traffic binary content back to a message format.
                string text = System.Text.Encoding.ASCII.GetString(trafficBuffer);

                // An exception in decoding or parsing is swallowed, and the method then returns
                // false.
                largeAmountOfDataToRead = ProcessTraffic(text);

            }
            catch { }

            return largeAmountOfDataToRead;
        }

        ///
        /// Shows the user no clients are connected.
        private void ShowNoClientsConnected(bool clearMiscListBox)
        {
            // Only the views are cleared. mListViewItems keeps its rows, so a later change of
            // channel filter can bring earlier messages back.
            mListViewConnections.Items.Clear();
            mListViewMessages.Items.Clear();

            if (clearMiscListBox)
                mListViewMiscellanwousLog.Items.Clear();

            // The reference comparison skips reassigning the icon and repainting when the tray
            // already shows idle.
            if (_NotifyIcon.Icon != _IconIdle)
            {
                _NotifyIcon.Icon = _IconIdle;
                Invalidate(true);
            }
        }

        ///
        /// Highlights the system tray icon to show clients are connected.
        private void ShowSystemTrayIconAsConnected()
        {
            if (_NotifyIcon.Icon != _IconConnected)
            {
                _NotifyIcon.Icon = _IconConnected;
                Invalidate(true);
            }
        }

        /// <summary>
        /// Writes an embedded resource out as a file, creating its folder first. Every failure is
        /// only traced and never reported to the caller.
        /// </summary>
        private static void CreateFileFromResource(string resourceName, string fileName)
        {
            try
            {
                // Ensure the directory of the file we plan to create exist.
                string directoryPath = Path.GetDirectoryName(fileName);
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // Read the assembly for the given resource
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // A missing resource yields a null stream, and the BinaryReader constructor then
                // throws. The outer catch traces that exception, and no file is created.
                Stream stream = assembly.GetManifestResourceStream(resourceName);
                BinaryReader reader = new BinaryReader(stream);

                FileStream fileStream = null;

                try
                {
                    // Create a file from the given resource.
                    fileStream = File.Open(fileName, FileMode.Create, FileAccess.Write);
                    BinaryWriter writer = new BinaryWriter(fileStream);
                    try
                    {
                        // The whole resource is read in one call, using its length cast to int.
                        writer.Write(reader.ReadBytes((int)stream.Length));
                        writer.Flush();
                    }
                    catch (Exception exception)
                    {
                        Trace.WriteLine(exception.Message);
                    }
                }
                catch (Exception exception)
                {
                    Trace.WriteLine(exception.Message);
                }
                finally
                {
                    // The file is closed in the finally block even when the write fails.
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception.Message);
            }

        }

        // Event.. Read Channels to filter..
        private void UpdateFilteredChannels(object sender, EventArgs eventArgs)
        {
            // Only the channel items built by UpdateChannelToIgnoreList use this handler, and
            // their Text is the channel name.
            if (!(sender is MenuItem))
                return;

            MenuItem sourceMenuItem = (MenuItem)sender;
            // Clicking toggles the item: checked adds the channel to the ignore list, and
            // unchecked removes it.
            sourceMenuItem.Checked = !sourceMenuItem.Checked;
            if (sourceMenuItem.Checked)
            {
                lock (mChannelsToIgnore)
                {
                    mChannelsToIgnore.Add(sourceMenuItem.Text);
                }
            }
            else
            {
                lock (mChannelsToIgnore)
                {
                    mChannelsToIgnore.Remove(sourceMenuItem.Text);
                }
            }

            // Rebuilds the view from the backing list, oldest first, applying the current ignore
            // list. Column 3 is the Channel column, an empty string for rows without a channel.
            // As after a batch, only the newest 100 rows stay.
            mListViewMessages.Items.Clear();

            foreach (ListViewItem item in mListViewItems)
            {
                AddListViewItemToUi(item, item.SubItems[3].Text);
            }
            while (mListViewMessages.Items.Count > MAX_LIST_VIEW_ITEMS_TO_DISPLAY)
                mListViewMessages.Items.RemoveAt(0);
        }

        /// <summary>
        /// Dispatch is by button Text, so renaming a button in InitializeComponent needs the
        /// matching case changed here.
        /// </summary>
        private void ToolBar_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
        {
            // Use the text of the button that sent the event to determine what to do.
            switch (e.Button.Text)
            {
                case "Target Manager":
                    {
                        // Show the target manager dialog to add and remove targets...
                        TargetManagerDialog targetManagerDialog = new TargetManagerDialog();
                        // The target manager dialog is modal and blocks this form until it closes.
                        targetManagerDialog.ShowDialog();
                    }
                    break;
                case "Refresh":
                    {
                        // Refresh reads the log files on demand and does nothing in named pipes
                        // mode.
                        if (!Configuration.Instance.UseNamedPipes)
                        {
                            if (mFileIOReader != null)
                                mFileIOReader.ProcessFileContent();
                        }
                    }
                    break;
                case "Close":
                    {
                        // Close only hides the form. The program keeps running in the tray until
                        // Exit is chosen from the tray menu.
                        ShowInTaskbar = false;
                        Hide();
                    }
                    break;
                case "Clear":
                case "Clear Logs":
                    {
                        // Clears both the message view and its backing list, so filtering cannot
                        // restore old rows. The miscellaneous log is cleared only once it holds
                        // more than 500 rows.
                        mListViewMessages.Items.Clear();
                        mListViewItems.Clear();
                        if (mListViewMiscellanwousLog.Items.Count > MAX_LIST_VIEW_ITEMS)
                            mListViewMiscellanwousLog.Items.Clear();
                    }
                    break;
                // Clicking the face of a drop-down button does nothing here; the work is done by
                // the menu items.
                case "Filter Channels":
                case "Remove Messages on Channel":
                    {
                        return;
                    }
                default:
                    return;
            }

        }

        private static bool IsCurrentGreaterOrEqualToRequiredVersion(string requiredVersionStr, string currentVersionStr)
        {
            bool isGreater = false;

            // A null version returns false. A non-numeric part, or fewer than three parts, throws
            // inside the try and also returns false.
            if (currentVersionStr == null)
                return isGreater;

            try
            {
                string[] currentVersion = currentVersionStr.Split('.');
                string[] requiredVersion = requiredVersionStr.Split('.');

                int currentMajorVersion = int.Parse(currentVersion[0]);
                int requiredMajorVersion = int.Parse(requiredVersion[0]);

                int currentMinorVersion = int.Parse(currentVersion[1]);
                int requiredMinorVersion = int.Parse(requiredVersion[1]);

                int currentBuildNum = int.Parse(currentVersion[2]);
                int requiredBuildNum = int.Parse(requiredVersion[2]);

                if (!isGreater)
                {
                    // The major part decides first. If it is equal, a larger minor part wins, and
                    // if both are equal, the build part must be at least the required one.
                    isGreater = currentMajorVersion > requiredMajorVersion;
                    if (!isGreater)
                    {
                        isGreater = (currentMajorVersion == requiredMajorVersion) && (currentMinorVersion > requiredMinorVersion);
                        if (!isGreater)
                            isGreater = ((currentMajorVersion == requiredMajorVersion) && (currentMinorVersion == requiredMinorVersion) && (currentBuildNum >= requiredBuildNum));
                    }
                }
            }
            catch { }

            return isGreater;
        }

        /// <summary>
        /// Runs on every show and hide, including the Hide in GameTalkViewer_Load. It refreshes the
        /// version flag, the status bar text and the background color, and any exception leaves the
        /// previous state.
        /// </summary>
        private void GameTalkViewer_VisibleChanged(object sender, EventArgs e)
        {
            try
            {
                string gameTalkServerVersion = Configuration.Instance.GetInstalledGameTalkVersion();
                if (gameTalkServerVersion != null)
                {
                    mServerVersionStr = gameTalkServerVersion;
                    // This sets the flag that AddMessageContent reads to decide whether lines
                    // carry a channel field.
                    if ((mServerVersionStr != null) && IsCurrentGreaterOrEqualToRequiredVersion("2.8.0.0", mServerVersionStr))
                        mServerIsAtLeast2_8_0 = true;
                    else
                        mServerIsAtLeast2_8_0 = false;

                    _StatusBar.Text = "Running Server " + mServerVersionStr;

                    // The address is appended only when both host and port have been parsed.
                    if( !String.IsNullOrEmpty( mServerIpAddress ) && !String.IsNullOrEmpty( mServerPortNum ) )
                        _StatusBar.Text += " [" + mServerIpAddress + ":" + mServerPortNum + "]";

                    // A port other than TargetManager.DEFAULT_PORT turns the window salmon; an
                    // empty or default port keeps the system color.
                    if (!String.IsNullOrEmpty(mServerPortNum) && (mServerPortNum != TargetManager.DEFAULT_PORT.ToString()))
                        BackColor = Color.Salmon;
                    else
                        BackColor = Color.FromName("Control"); // Set to the current "system theme color"
                }
            }
             catch { }
        }

        /// <summary>
        /// Unchecks every refresh-rate item, including the separator, and then checks the chosen
        /// one. In named pipes mode mFileIOReader is null, so only the checkmarks change.
        /// </summary>
        private void SetTimer( MenuItem menuItem )
        {
            // Determine which menu item was chosen and on "our single context menu Fast, Medium, Slow.."
            foreach (MenuItem possibleCheckedMenuItem in _ContextMenuRefreshRate.MenuItems)
            {
                possibleCheckedMenuItem.Checked = false;
            }

            menuItem.Checked = true;
            // A rate turns the file reader's timer back on; Never turns it off below.
            if (mFileIOReader != null)
                mFileIOReader.TimerEnabled = true;

            // Now set the refresh rate to either:
            //   Fast, Medium, or Slow..
            switch (menuItem.Text)
            {
                case "Fast":
                    if( mFileIOReader != null )
                        mFileIOReader.TimerInterval = 100;
                    break;
                case "Medium":
                    if (mFileIOReader != null)
                        mFileIOReader.TimerInterval = 500;
                    break;
                case "Slow":
                    if (mFileIOReader != null)
                        mFileIOReader.TimerInterval = 1000;
                    break;
                // The default branch covers "Never" and any other item text.
                default:
                    if (mFileIOReader != null)
                        mFileIOReader.TimerEnabled = false;
                    break;
            }
        }

        private void RefreshMenuItem_Click(object sender, System.EventArgs e)
        {
            // The Fast, Medium, Slow and Never items all share this handler.
            SetTimer(sender as MenuItem);
        }

        private void _CapLogFileSizeMenuItem_Click(object sender, EventArgs e)
        {
            // The two log-size items act as a radio pair that matches the value passed to
            // Configuration.
            _DoNotCapLogFileSizeMenuItem.Checked = false;
            _CapLogFileSizeMenuItem.Checked = true;
            Configuration.Instance.SetLimitOnLogFileSize( true );
        }

        private void _DoNotCapLogFileSizeMenuItem_Click(object sender, EventArgs e)
        {
            _DoNotCapLogFileSizeMenuItem.Checked = true;
            _CapLogFileSizeMenuItem.Checked = false;
            Configuration.Instance.SetLimitOnLogFileSize( false );
        }

        /// <summary>
        /// The three message-detail items act as a radio group: Parse maps to FULL_LOGGING, Don't
        /// Parse to META_DATA, and Don't Display to NO_MESSAGE_LOGGING.
        /// </summary>
        private void mDoNotParseMessageMenuItem_Click(object sender, EventArgs e)
        {
            mParseMessageMenuItem.Checked = false;
            mDoNotParseMessageMenuItem.Checked = true;
            mDoNotDisplayMessagesMenuItem.Checked = false;
            Configuration.Instance.SetLoggingLevel(LoggingLevel.META_DATA);
        }

        private void mParseMessageMenuItem_Click(object sender, EventArgs e)
        {
            mParseMessageMenuItem.Checked = true;
            mDoNotParseMessageMenuItem.Checked = false;
            mDoNotDisplayMessagesMenuItem.Checked = false;
            Configuration.Instance.SetLoggingLevel(LoggingLevel.FULL_LOGGING);
        }

        private void mDoNotDisplayMessagesMenuItem_Click(object sender, EventArgs e)
        {
            mParseMessageMenuItem.Checked = false;
            mDoNotParseMessageMenuItem.Checked = false;
            mDoNotDisplayMessagesMenuItem.Checked = true;
            Configuration.Instance.SetLoggingLevel(LoggingLevel.NO_MESSAGE_LOGGING);
        }
    }
}
