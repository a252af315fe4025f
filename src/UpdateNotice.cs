/*
 * Builds the Windows Forms windows for Iris update checks. UpdateNotice is a corner notice that
 * does not steal focus. It reports an available update or a failure and passes the user's choice
 * to caller callbacks. CheckWindow runs a cancellable feed check when it is first shown and
 * reports progress while it runs. On a Failed result it stays open so the user can retry;
 * otherwise it closes with OK or Cancel. Any early close records a Cancelled result.
 * ReleaseNotesScroll is a focusable panel that scrolls its release notes from the keyboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class UpdateNotice:Form{
internal readonly Button PrimaryButton,LaterButton;internal readonly Label StatusLabel,DetailLabel;
internal bool IsClosing;bool handled;
protected override bool ShowWithoutActivation{get{return true;}}
/// <summary>
/// The extended styles are WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE, which work with
/// ShowWithoutActivation so the notice appears without taking focus from the app the user is in.
/// </summary>
protected override CreateParams CreateParams{get{var p=base.CreateParams;p.ExStyle|=0x80|0x08000000;return p;}}
internal UpdateNotice(UpdateCheckResult result,Action primary,Action later){
 // Both conditions are needed because the status text below dereferences result.Update.Tag.
 bool available=result.Status==UpdateCheckStatus.Available&&result.Update!=null;
 bool installFailed=result.FailureCode=="exit_not_confirmed"||result.FailureCode=="start_failed"||result.FailureCode=="checksum_mismatch";
 bool bridgeFailed=result.FailureCode=="bridge_unavailable";
 Text="Iris update";ClientSize=new Size(420,156);FormBorderStyle=FormBorderStyle.FixedToolWindow;
MaximizeBox=false;MinimizeBox=false;ShowInTaskbar=true;TopMost=false;
StartPosition=FormStartPosition.Manual;
// Width and Height already include the frame because ClientSize was set first, so the notice sits
// 18 pixels inside the bottom-right of the primary screen's working area.
var area=Screen.PrimaryScreen.WorkingArea;Location=new Point(area.Right-Width-18,area.Bottom-Height-18);
BackColor=Color.FromArgb(239,233,247);ForeColor=Color.FromArgb(45,37,56);Font=new Font("Segoe UI",10);
// Substring(1) drops the tag's first character before showing it.
StatusLabel=new Label{Text=available?"Iris "+result.Update.Tag.Substring(1)+" is available":installFailed?"Couldn't install update":bridgeFailed?"Couldn't start update checks":"Couldn't check for updates",Left=18,Top=16,Width=384,Height=28,Font=new Font(Font.FontFamily,12,FontStyle.Bold)};
DetailLabel=new Label{Text=available?"Update when you're ready. Iris will stay open while it downloads.":installFailed?"Iris is still open. You can try updating again when you're ready.":bridgeFailed?"Iris is open. Restart Iris later to try update checks again.":"Iris "+IrisLauncher.CurrentTag.Substring(1)+" is open. You can retry the check.",Left=18,Top=50,Width=384,Height=43};
PrimaryButton=new Button{Text=available?"Update":"Retry",Left=182,Top=109,Width=104,Height=30};
LaterButton=new Button{Text="Not now",Left=296,Top=109,Width=106,Height=30};
Controls.AddRange(new Control[]{StatusLabel,DetailLabel,PrimaryButton,LaterButton});
// Setting handled in each button handler stops the FormClosed handler below from also running the
// later callback after a click.
PrimaryButton.Click+=delegate{handled=true;if(primary!=null)primary();};
LaterButton.Click+=delegate{handled=true;if(later!=null)later();};
FormClosed+=delegate{if(!handled){handled=true;if(later!=null)later();}};
}
internal void Dismiss(){
 // Marking handled first means a programmatic dismiss closes the notice without running either
 // callback.
 handled=true;
 if(!IsDisposed)Close();
}
protected override void OnFormClosing(FormClosingEventArgs e){
 // Set before base handling so the flag is already true while FormClosing subscribers run.
 IsClosing=true;
 base.OnFormClosing(e);
}
}

sealed class CheckWindow:Form{
 readonly UpdateRetryOptions options;
 readonly Func<CancellationToken,IProgress<UpdateAttempt>,Task<UpdateCheckResult>> check;
 readonly CancellationTokenSource cancel = new CancellationTokenSource();
 readonly ProgressBar bar = new ProgressBar();
 bool finished,running,cancelDisposed;
 internal UpdateCheckResult Result;
 internal readonly Button RetryButton,OpenButton;
 internal readonly Label StatusLabel,DetailLabel;
 internal CheckWindow(UpdateRetryOptions settings=null,Func<CancellationToken,IProgress<UpdateAttempt>,Task<UpdateCheckResult>> operation=null){
  options=settings??new UpdateRetryOptions();
  // When no operation is supplied, the check falls back to IrisLauncher.CheckFeedAsync for the
  // current tag with these retry options.
  check=operation??((token,progress)=>IrisLauncher.CheckFeedAsync(IrisLauncher.CurrentTag,null,token,progress,options));
  Text="Iris update";
ClientSize=new Size(470,190);FormBorderStyle=FormBorderStyle.FixedDialog;
 MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterScreen;
 BackColor=Color.FromArgb(239,233,247);ForeColor=Color.FromArgb(45,37,56);Font=new Font("Segoe UI",10);
StatusLabel=new Label{Text="Checking for updates",Left=20,Top=18,Width=430,Height=28,Font=new Font(Font.FontFamily,12,FontStyle.Bold)};
DetailLabel=new Label{Text="You can open Iris while the update service is unavailable.",Left=20,Top=51,Width=430,Height=49};
bar.SetBounds(20,106,430,17);bar.Style=ProgressBarStyle.Marquee;
RetryButton=new Button{Text="Retry",Left=218,Top=143,Width=106,Height=30,Visible=false};
OpenButton=new Button{Text="Open Iris",Left=334,Top=143,Width=116,Height=30};
Controls.AddRange(new Control[]{StatusLabel,DetailLabel,bar,RetryButton,OpenButton});
// Escape acts like Open Iris.
CancelButton=OpenButton;
OpenButton.Click+=delegate{OpenCurrent();};
RetryButton.Click+=async delegate{await CheckNow();};
// Covers closes that bypass OpenCurrent and CheckNow, such as the title-bar button. The finished
// guard keeps a result already set by those paths from being replaced with Cancelled.
FormClosing+=delegate{
 if(!finished){
  finished=true;cancel.Cancel();
  Result=new UpdateCheckResult{Status=UpdateCheckStatus.Cancelled,FailureCode="cancelled"};
  DialogResult=DialogResult.Cancel;
}};
Shown+=async delegate{await CheckNow();};
}
void OpenCurrent(){
 if(finished)return;
 finished=true;cancel.Cancel();
 Result=new UpdateCheckResult{Status=UpdateCheckStatus.Cancelled,FailureCode="cancelled"};
 DialogResult=DialogResult.Cancel;Close();
}
async Task CheckNow(){
 // Stops overlapping checks if Retry is clicked while the Shown-triggered check is still running.
 if(finished||running)return;
 running=true;RetryButton.Visible=false;bar.Visible=true;
 StatusLabel.Text="Checking for updates";
 DetailLabel.Text="You can open Iris now if you prefer to update later.";
 try{
  var progress=new Progress<UpdateAttempt>(delegate(UpdateAttempt item){
   // Progress reports are posted back to the UI thread, so they can arrive after the window is
   // closed; those late reports are ignored.
   if(IsDisposed||finished||!running)return;
   if(item.Code=="checking")DetailLabel.Text="Checking the update service (attempt "+item.Attempt+" of "+item.Maximum+")";
   else if(item.Code=="retrying")DetailLabel.Text="The connection failed. Trying again automatically.";
  });
  var result=await check(cancel.Token,progress);
  // A result that arrives after the user chose Open Iris is discarded, so Result stays Cancelled.
  if(IsDisposed||finished||cancel.IsCancellationRequested)return;
  Result=result;
  if(result.Status==UpdateCheckStatus.Failed){
   StatusLabel.Text="Couldn't check for updates";
   DetailLabel.Text="Retry the check, or open Iris "+IrisLauncher.CurrentTag.Substring(1)+".";
   bar.Visible=false;RetryButton.Visible=true;AcceptButton=RetryButton;ActiveControl=RetryButton;
  }else{
   finished=true;
   // A Cancelled status closes with DialogResult.Cancel; any other status except Failed closes
   // with OK.
   DialogResult=result.Status==UpdateCheckStatus.Cancelled?DialogResult.Cancel:DialogResult.OK;
   Close();
  }
 }catch(OperationCanceledException){
  // A cancellation the window did not start is handled like choosing Open Iris.
  if(!IsDisposed&&!finished)OpenCurrent();
 }catch(Exception){
  if(!IsDisposed&&!finished){
   // Any other exception becomes a check_error failure and offers Retry, like a Failed result, but
   // without making Retry the accept button.
   Result=new UpdateCheckResult{Status=UpdateCheckStatus.Failed,FailureCode="check_error"};
   StatusLabel.Text="Couldn't check for updates";
   DetailLabel.Text="Retry the check, or open Iris "+IrisLauncher.CurrentTag.Substring(1)+".";
   bar.Visible=false;RetryButton.Visible=true;
  }
 }finally{
  // Clearing running lets the Retry button start a new check.
  running=false;
 }
}
protected override void Dispose(bool disposing){
 // cancelDisposed ensures the token source is cancelled and disposed only once, even if Dispose
 // runs again.
 if(disposing&&!cancelDisposed){
  cancelDisposed=true;cancel.Cancel();cancel.Dispose();
 }
 base.Dispose(disposing);
}
}

sealed class ReleaseIllustrations{
internal readonly string BeforeSection;
/// <summary>
/// The array is stored as given, not copied.
/// </summary>
internal readonly string[] Paths;
internal ReleaseIllustrations(string beforeSection,string[] paths){
 BeforeSection=beforeSection;Paths=paths;
}
}

sealed class ReleaseNotesScroll : Panel{
 internal ReleaseNotesScroll(){
  SetStyle(ControlStyles.Selectable, true);
  AutoScroll = true;
  TabStop = true;
  AccessibleName = "Release notes";
 }
 /// <summary>
 /// Claiming these keys as input keys keeps them from being used for focus navigation, so OnKeyDown
 /// receives them.
 /// </summary>
 protected override bool IsInputKey(Keys keyData){
  switch(keyData & Keys.KeyCode){
   case Keys.Prior:
   case Keys.Next:
   case Keys.End:
   case Keys.Home:
   case Keys.Up:
   case Keys.Down:
    return true;
   default:
    return base.IsInputKey(keyData);
  }
 }
 protected override void OnKeyDown(KeyEventArgs args){
  // AutoScrollPosition.Y is negative once scrolled, so negating it gives the current offset from
  // the top.
  int newTop = -AutoScrollPosition.Y;
  switch(args.KeyCode){
   case Keys.Up:
    newTop -= 36;
    break;
   case Keys.Down:
    newTop += 36;
    break;
   case Keys.Prior:
    // A page moves 36 pixels less than the visible height, so one step of content stays in view; a
    // 300-pixel-high panel moves 264.
    newTop -= ClientSize.Height - 36;
    break;
   case Keys.Next:
    newTop += ClientSize.Height - 36;
    break;
   case Keys.Home:
    newTop = 0;
    break;
   case Keys.End:
    // Uses the full content height and relies on the AutoScrollPosition setter to limit it to the
    // scrollable range.
    newTop = AutoScrollMinSize.Height;
    break;
   default:
    base.OnKeyDown(args);
    return;
  }
  // Math.Max stops Up or Page Up near the top from producing a negative offset.
  AutoScrollPosition = new Point(0, Math.Max(0, newTop));
  args.SuppressKeyPress = true;
 }
}
