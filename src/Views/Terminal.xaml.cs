/*
 * A terminal window where the user types hex bytes, sends them through the connected protocol
 * facade as a generic request, and sees the reply bytes as hex text. The constructor subscribes to
 * the facade's GenericRequestCompleted event, and closing the window unsubscribes. Send_Click
 * parses the input into the shared memoryObj and names the completion "Write_TerminalCompleted".
 * The completion handler reacts only to that name. The window is its own DataContext, so the input
 * box binds to ByteArrayString.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using System.Windows;
using RaceAbsLogic.AbsAccess;
using System.Windows.Media.Imaging;
using System.Threading;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsLogging;

namespace RaceAbsViewMvvm.Views
{
    /// <summary>
    /// Interaction logic for Terminal.xaml
    /// </summary>
    public partial class Terminal : DXWindow
    {
        /// <summary>
        /// Raised by ByteArrayString's setter through RaisePropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
       private Logger mylog = Logger.GetLogger();
       private AbsAccessManager _access;
       /// <summary>
       /// One object is reused for every send; each Send_Click overwrites its Data.
       /// </summary>
       private MemoryObj memoryObj;
       private string _byteArrayString;
       /// <summary>
       /// Created on first use by TokenSrc and replaced once it has been cancelled.
       /// </summary>
       private CancellationTokenSource tokenSrc;
       

        public Terminal()
        {
            InitializeComponent();
            this._access = AbsAccessManager.Instance();
            Uri itemResourceUri = new Uri(_access.GetConnectedProtocolFacade().DisplayIcon(), System.UriKind.RelativeOrAbsolute);
            this.Icon = BitmapFrame.Create(itemResourceUri);
            this.ResizeMode = System.Windows.ResizeMode.CanMinimize;
            memoryObj = new MemoryObj();
            memoryObj.FileName = "Terminal";
            // The facade keeps this handler until Terminal_Closing removes it; without that,
            // replies would still reach a closed window.
            _access.GetConnectedProtocolFacade().GenericRequestCompleted +=new GenericRequestCompletedEventHandler(_facade_GenericRequestCompleted);
            this.Closing += Terminal_Closing;
            this.DataContext = this;
        }

       
      
        void Terminal_Closing(object sender, CancelEventArgs e)
        {
            _access.GetConnectedProtocolFacade().GenericRequestCompleted -= _facade_GenericRequestCompleted;
            this.Closing -= Terminal_Closing;
        }
        protected void RaisePropertyChanged(string propertyName)
        {
            // Copying to a local keeps a handler that is removed after the null check from causing
            // a null call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }


       public string ByteArrayString 
       {
           get
           {
               return _byteArrayString;
           }
           set
           {
               _byteArrayString = value;
               RaisePropertyChanged("ByteArrayString");
           }
       }
       

        /// <summary>
        /// Returns the current source unless it is cancelled. A cancelled source throws inside the
        /// try, is caught, logged and replaced, so a cancelled source is never returned.
        /// </summary>
        public CancellationTokenSource TokenSrc()
        {
            try
            {
                if (tokenSrc == null)
                {
                    tokenSrc = new CancellationTokenSource();
                }
                if (tokenSrc.Token.IsCancellationRequested)
                {
                    throw new Exception("Token Cancelled!!!");
                }                
            }
            catch (Exception e)
            {
                tokenSrc = new CancellationTokenSource();
                mylog.Error("Error accessing token so new token to exe tasks", e);
            }
            return tokenSrc;
        }

        

       private void _facade_GenericRequestCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
       {
           if (e.Error == null)
           {
               // The name matches the completion name passed in Send_Click.
               if (e.GenericRequest == "Write_TerminalCompleted")
               {

                   foreach (var item in e.MemoryData)
                   {
                       if (item != null && item.Data != null)
                       {
                           // Bytes { 0x0A, 0x1F } become "0A-1F" and then "0A 1F".
                           string hexLog = BitConverter.ToString(item.Data, 0, item.Data.Length).Replace("-", " ");
                           mylog.Info(string.Format("Terminal RX Data --> {0:X}", hexLog));
                           // The event may arrive off the UI thread, so the text box is set
                           // through the Dispatcher. Each item overwrites the text, so the last
                           // item with data is the one shown.
                           Dispatcher.BeginInvoke((Action)(() => Rx_TextEdit.Text = hexLog));
                       }

                   }
               }
           }
       }

       private void Send_Click(object sender, RoutedEventArgs e)
       {
            // Null or empty input sends nothing.
            if(string.IsNullOrEmpty(ByteArrayString)){
                return;
            }
            string[] hexValuesStr = ByteArrayString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Each space-separated token is read as base 16, so "0A 1F" becomes { 0x0A, 0x1F }. A
            // token that isn't hex or is above FF is reported to the user and nothing is sent.
            try
            {
                memoryObj.Data = hexValuesStr.Select(x => Convert.ToByte(x, 16)).ToArray();
            }
            catch (Exception ex)
            {
                mylog.Error("Terminal input is not a list of hex bytes: " + ByteArrayString, ex);
                DXMessageBox.Show("Enter the bytes as hex values from 00 to FF, separated by spaces.", "Terminal", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The completion event for this request fires _facade_GenericRequestCompleted, which
            // displays the reply.
            _access.GetConnectedProtocolFacade().ExecuteGenericRequests("Write_TerminalData", "Write_TerminalCompleted", new MemoryObj[] { memoryObj }, TokenSrc(), _access.CurrentSessionType);
       }
    }
}
