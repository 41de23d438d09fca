/*
 * Hosts an embedded trade-search window that turns an incoming item search into a resolved trade
 * query and shows it in a WebView2 browser. The constructor reads an initial request, and then a
 * 200 ms timer keeps reading the request file for newer searches. Each search goes through
 * ResolveAndNavigate, which picks a league candidate, checks the item name or its affixes against
 * bundled catalogs on background tasks, and calls CommitResolved to navigate. League data loads
 * asynchronously, and a counter on the form drops any async result that belongs to an older
 * search. If the browser reports a missing WebView2 runtime, the form downloads and silently
 * installs it, then rebuilds the browser.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Elvivia.Trade {
 internal sealed class TradeForm:Form {
  /// <summary>
  /// The lifetime token is cancelled in Shutdown, so catalog loads and resolver work that are
  /// started with it stop when the window closes.
  /// </summary>
  private readonly TradeOptions options; private readonly Func<bool> parentAlive; private readonly CancellationTokenSource lifetime=new CancellationTokenSource();
  private TradeSearch incoming; private RareAffixMetadata incomingAffixes; private Task<RareAffixCatalog> catalogTask; private Task<TradeItemCatalog> itemCatalogTask;
  private readonly System.Windows.Forms.Timer poll=new System.Windows.Forms.Timer{Interval=200}; private readonly RequestTracker requests=new RequestTracker();
  /// <summary>
  /// resolveRevision goes up with every new resolve and with every automatic league refresh. Each
  /// async step saves the value it started with and quits if the value has changed since, so
  /// results from an older search never overwrite a newer one.
  /// </summary>
  private readonly LeagueSelection selection=new LeagueSelection(); private bool manualAffixFallback; private int resolveRevision; private bool requestUnavailable;
  private TradeSearch resolved; private BrowserSession browserSession; private WebViewTradeBrowser browser; private IReadOnlyList<LeagueEntry> officialLeagues;
  private string season; private bool loadingLeagues; private bool synchronizing; private bool closed; private bool exiting; private string browserError;
  private bool isAutoInstallingWebView2;
  private Icon windowIcon=LoadWindowIcon();
  private readonly CheckBox automatic=new CheckBox{Text="新賽季（自動）",AutoSize=true,Checked=true};
  private readonly ComboBox league=new ComboBox{Width=210,DropDownStyle=ComboBoxStyle.DropDown};
  private readonly Button apply=new Button{Text="套用聯盟",AutoSize=true}; private readonly Button update=new Button{Text="更新聯盟",AutoSize=true};
  private readonly Button external=new Button{Text="開啟預設瀏覽器",AutoSize=true,Enabled=false}; private readonly Button installWebView=new Button{Text="自動安裝微軟組件",AutoSize=true,Visible=false}; private readonly Button reload=new Button{Text="重新載入",AutoSize=true};
  private readonly ComboBox zoom=new ComboBox{Width=82,DropDownStyle=ComboBoxStyle.DropDownList}; private readonly Button affixDetails=new Button{Text="詞綴明細",AutoSize=true,Enabled=false};
  private readonly Button useAffixes=new Button{Text="改用詞綴",AutoSize=true,Enabled=false};
  private readonly Label affixInfo=new Label{Dock=DockStyle.Top,Height=56,Padding=new Padding(12,5,12,5),ForeColor=Color.FromArgb(244,211,147),Visible=false,AutoEllipsis=true};
  private string affixDetailText="";
  private readonly Label status=new Label{Dock=DockStyle.Bottom,Height=56,Padding=new Padding(12,8,12,6),ForeColor=Color.Gainsboro,AutoEllipsis=true}; private readonly Label heading=new Label{Text="正在更新新賽季聯盟…",Dock=DockStyle.Top,Height=32,Padding=new Padding(12,6,12,0),ForeColor=Color.FromArgb(222,188,125)};
  private readonly Panel content=new Panel{Dock=DockStyle.Fill}; private readonly Label message=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Padding=new Padding(35),ForeColor=Color.Gainsboro,Font=new Font("Microsoft JhengHei UI",12)};
  /// <summary>
  /// The window is top-most and sized large. The Load handler below then shrinks the minimum size
  /// and the bounds to fit the screen under the cursor.
  /// </summary>
  internal TradeForm(TradeOptions options,Func<bool> parentAlive){ this.options=options;this.parentAlive=parentAlive;incoming=options.Search;Icon=windowIcon;Text="CSOOO專業輔助 1.8.3 — 交易查價"; TopMost=true;Font=new Font("Microsoft JhengHei UI",9.5f); AutoScaleMode=AutoScaleMode.Dpi; StartPosition=FormStartPosition.CenterScreen; ClientSize=new Size(2160,1480); MinimumSize=new Size(790,560);
   BackColor=Color.FromArgb(28,31,36);ForeColor=Color.Gainsboro;
   var top=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(10),WrapContents=true,BackColor=Color.FromArgb(38,42,48)}; zoom.Items.AddRange(new object[]{"100%","125%","150%","175%","200%"});zoom.SelectedIndex=0;
   top.Controls.AddRange(new Control[]{automatic,league,apply,update,reload,external,installWebView,new Label{Text="頁面大小",AutoSize=true,Padding=new Padding(2,7,0,0)},zoom,useAffixes,affixDetails});
   foreach(Control c in top.Controls) c.Margin=new Padding(4,3,4,3);
   foreach(Button button in new[]{apply,update,reload,external,installWebView,useAffixes,affixDetails}){button.UseVisualStyleBackColor=false;button.FlatStyle=FlatStyle.Flat;button.BackColor=Color.FromArgb(43,48,55);button.ForeColor=Color.FromArgb(240,242,245);button.FlatAppearance.BorderColor=Color.FromArgb(92,101,113);button.FlatAppearance.MouseOverBackColor=Color.FromArgb(57,64,74);button.FlatAppearance.MouseDownBackColor=Color.FromArgb(69,78,90);}
   league.BackColor=Color.White;league.ForeColor=Color.FromArgb(24,28,34);zoom.BackColor=Color.White;zoom.ForeColor=league.ForeColor;automatic.BackColor=top.BackColor;automatic.ForeColor=Color.FromArgb(240,242,245);automatic.Margin=new Padding(4,8,9,3);
   content.Controls.Add(message);Controls.Add(content);Controls.Add(status);Controls.Add(affixInfo);Controls.Add(heading);Controls.Add(top);message.Text="正在準備官方交易頁面…";
   automatic.CheckedChanged+=delegate{ModeChanged();}; apply.Click+=delegate{ApplyLeague();}; update.Click+=async delegate{await RefreshLeaguesAsync();};
   reload.Click+=delegate{ResolveAndNavigate(true);}; external.Click+=delegate{OpenExternal();}; installWebView.Click+=delegate{TryAutoInstallWebView2Async(browserError??"");};
   // Each zoom step adds 25%: index 2 ("150%") gives 1 + 2 × 0.25 = 1.5. Math.Max turns the index
   // -1, which means nothing is selected, into 100%.
   zoom.SelectedIndexChanged+=delegate{if(browser!=null)browser.View.ZoomFactor=1+Math.Max(0,zoom.SelectedIndex)*.25;}; affixDetails.Click+=delegate{MessageBox.Show(this,affixDetailText,"CSOOO專業輔助 — 詞綴明細",MessageBoxButtons.OK,MessageBoxIcon.Information);}; useAffixes.Click+=delegate{manualAffixFallback=true;ResolveAndNavigate(true);};
   league.KeyDown+=delegate(object sender,KeyEventArgs e){if(e.KeyCode==Keys.Enter){e.Handled=true;e.SuppressKeyPress=true;ApplyLeague();}}; poll.Tick+=delegate{TickRequests();};
   // The minimum size is clamped to the working area, so on a 1280×720 area it stays 790×560, but
   // on a smaller area it shrinks to fit. The non-client border size is passed along so
   // InitialBounds can work in whole-window terms.
   Load+=delegate{var workingArea=Screen.FromPoint(Cursor.Position).WorkingArea;MinimumSize=new Size(Math.Min(790,workingArea.Width),Math.Min(560,workingArea.Height));StartPosition=FormStartPosition.Manual;Bounds=WindowBehavior.InitialBounds(workingArea,new Size(Width-ClientSize.Width,Height-ClientSize.Height));};
   // The browser start and the league fetch run at the same time. Whichever one finishes last is
   // the one whose NavigateResolved call actually shows the page.
   Shown+=async delegate{poll.Start();await Task.WhenAll(InitializeBrowserAsync(),RefreshLeaguesAsync());};
   FormClosed+=delegate{Shutdown();};
   // If a request path is given but the file can't be read, requestUnavailable makes every later
   // resolve stop at a "copy again" message until the timer accepts a readable request.
   if(options.RequestPath!=null && TradeRequest.TryRead(options.RequestPath,out var initialRequest)) {
    requests.Accept(initialRequest);
    incoming=initialRequest.Search;
    incomingAffixes=initialRequest.Affixes;
   } else if(options.RequestPath!=null) requestUnavailable=true;
   Text=incoming.ItemLabel+" — CSOOO專業輔助 1.8.3 交易查價";heading.Text=incoming.ItemLabel+"   |   正在更新新賽季聯盟…";}
  /// <summary>
  /// Runs on each timer tick. When the parent process is gone, exiting is set first so that
  /// OnFormClosing really closes the form instead of hiding it.
  /// </summary>
  private void TickRequests() {
   if(closed) return;
   if(!parentAlive()) { exiting=true;Close();return; }
   TradeRequest next;
   // The search is only re-resolved when Accept returns true. Both per-request flags are then
   // reset, so an affix-only choice from the last item does not carry over to the new one.
   if(options.RequestPath!=null && TradeRequest.TryRead(options.RequestPath,out next) && requests.Accept(next)) {
    incoming=next.Search;
    incomingAffixes=next.Affixes;
    manualAffixFallback=false;requestUnavailable=false;Text=incoming.ItemLabel+" — CSOOO專業輔助 1.8.3 交易查價";
    ResolveAndNavigate(true);
    if(WindowState==FormWindowState.Minimized) WindowState=FormWindowState.Normal;
    Show();BringToFront();Activate();
   }
  }
  protected override void OnFormClosing(FormClosingEventArgs e) {
   // KeepSession can turn a close into a hide, which keeps the browser session alive for the next
   // request. Setting exiting before the base call marks the close as final.
   if(WindowBehavior.KeepSession(e.CloseReason,exiting,parentAlive())) { e.Cancel=true;Hide();return; }
   exiting=true;base.OnFormClosing(e);
  }
  /// <summary>
  /// The loadingLeagues flag blocks a second fetch from starting while one is still running. In
  /// automatic mode, the season and the resolved search are cleared first so a stale league can't
  /// be opened while the fetch is under way.
  /// </summary>
  private async Task RefreshLeaguesAsync() {
   if(closed || loadingLeagues) return;
   loadingLeagues=true;update.Enabled=false;
   if(selection.Automatic) {
    resolveRevision++;season=null;selection.OfficialSeason(null);resolved=null;
    browserSession?.ClearPending();
    external.Enabled=false;ShowMessage("正在向官方更新新賽季聯盟…");
   }
   try {
    officialLeagues=await LeagueService.FetchAsync(lifetime.Token);
    if(closed) return;
    string current=league.Text;
    league.Items.Clear();foreach(var entry in officialLeagues)league.Items.Add(entry.Id);
    season=LeaguePolicy.CurrentSeason(officialLeagues)?.Id;
    if(selection.Automatic) {
     // In automatic mode, an empty season result is thrown as an error so that the catch below
     // shows the "choose a league manually" message.
     if(season==null) throw new InvalidOperationException("官方清單未提供可核對的新賽季一般 PC 聯盟。");
     selection.OfficialSeason(season);league.Text=season;
    } else league.Text=current;
    // Passing false re-resolves without forcing a reload of a page that is already showing the
    // same search.
    ResolveAndNavigate(false);
   } catch(Exception e) {
    if(!closed) {
     if(selection.Automatic) {
      resolved=null;external.Enabled=false;
     }
     heading.Text=incoming.ItemLabel+"   |   無法更新新賽季，請手選聯盟或重試";
     ShowMessage("無法更新新賽季，請手選聯盟或重試。\r\n取消「新賽季（自動）」後，可輸入官方聯盟名稱。\r\n"+e.Message);
    }
   } finally { loadingLeagues=false; if(!closed) update.Enabled=true; }
  }
  private void ModeChanged() {
   // synchronizing is true while ApplyLeague unchecks the box in code, which stops this handler
   // from treating that as the user switching modes.
   if(synchronizing || closed) return;
   if(automatic.Checked) {
    selection.Auto();selection.OfficialSeason(season);
    if(season!=null) { league.Text=season;ResolveAndNavigate(false); }
    else { resolved=null;external.Enabled=false;RefreshLeaguesAsync(); }
   } else status.Text="輸入或選擇聯盟後按「套用聯盟」。手動選擇僅保留在這次小窗。";
  }
  private void ApplyLeague() {
   if(closed) return;
   // Manual may throw ArgumentException for the typed text, and then the mode and the search stay
   // as they were. Otherwise the box is unchecked while synchronizing is set, and the search is
   // forced to reload.
   try { selection.Manual(league.Text);synchronizing=true;automatic.Checked=false;synchronizing=false;ResolveAndNavigate(true); }
   catch(ArgumentException e) { status.Text=e.Message; }
  }
  private void ResolveAndNavigate(bool force) {
   int revision=++resolveRevision;
   // resolved is cleared and the external button disabled right away, so until the new async
   // resolve commits, neither the default browser nor a pending session navigation can use the
   // previous item's URL.
   var candidate=selection.Resolve(incoming);resolved=null;external.Enabled=false;browserSession?.ClearPending();affixInfo.Visible=false;affixDetails.Enabled=false;affixDetailText="";
   useAffixes.Enabled=incomingAffixes!=null && incomingAffixes.Mods.Count>0;
   if(requestUnavailable) { ShowMessage("查價資料尚未完整，請在遊戲內重新複製物品。");return; }
   if(candidate==null) { browserSession?.ClearPending();heading.Text=incoming.ItemLabel+"   |   新賽季尚未核實";
    if(!loadingLeagues) ShowMessage("無法更新新賽季，請手選聯盟或重試。");return; }
   affixInfo.Visible=true;affixInfo.Text="正在核對物品名稱…";ShowMessage("正在核對物品名稱…");ResolveNameOrAffixAsync(candidate,incomingAffixes,revision,force);
  }
  private async Task ResolveNameOrAffixAsync(TradeSearch candidate,RareAffixMetadata metadata,int revision,bool force) {
   try {
    // When the user asked for affixes only, the name check is skipped and the resolver gets a copy
    // of the metadata marked IsFallback. incomingAffixes itself is left unchanged.
    if(manualAffixFallback && metadata!=null) { await ResolveRareAsync(candidate,metadata with {IsFallback=true},revision,force);return; }
    // The catalog task is cached and shared by later searches. It is only recreated when it has
    // faulted or been cancelled.
    if(itemCatalogTask==null || itemCatalogTask.IsCanceled || itemCatalogTask.IsFaulted)
     itemCatalogTask=Task.Run(()=>TradeItemCatalog.LoadBundled(AppDomain.CurrentDomain.BaseDirectory),lifetime.Token);
    var itemCatalog=await itemCatalogTask;
    if(closed || revision!=resolveRevision) return;
    // Metadata decides the language when it is present. Otherwise any character from U+3400 to
    // U+9FFF in the label picks zh-TW, so a label with Chinese characters goes to zh-TW and a
    // fully Latin label goes to "en".
    string language=metadata?.Language ?? (candidate.ItemLabel.Any(c=>c>=0x3400 && c<=0x9FFF)?"zh-TW":"en");
    // A gem query is only tried when there is no affix metadata.
    if(metadata==null && TradeGemQuery.TryCreate(candidate,itemCatalog,language,out TradeSearch gemSearch,out string gemName)) {
     affixInfo.Text="寶石：按完整名稱「"+gemName+"」查詢。";
     CommitResolved(gemSearch,force);
     return;
    }
    // The order for a known item is: non-fallback affixes go to the rare resolver, then an exact
    // catalog entry, then the label as it is. An unknown name first tries TradeNameFallback, and
    // only after that uses the original label.
    if(itemCatalog.IsKnown(candidate,language)) {
     if(metadata!=null && !metadata.IsFallback) { await ResolveRareAsync(candidate,metadata,revision,force);return; }
     if(TradeNameFallback.TryExact(candidate,itemCatalog,language,out TradeSearch exact,out string exactName)) {
      affixInfo.Text="名稱已對應官方物品「"+exactName+"」，直接選取該物品查詢。";
      CommitResolved(exact,force);
      return;
     }
     affixInfo.Text="名稱已對應官方物品，使用完整名稱查詢。";
     CommitResolved(candidate,force);
     return;
    }
    if(TradeNameFallback.TryCreate(candidate,itemCatalog,language,out TradeSearch fallback,out string fallbackName)) {
     affixInfo.Text="完整名稱無法對應，已改查「"+fallbackName+"」。";
     CommitResolved(fallback,force);
     return;
    }
    affixInfo.Text="名稱沒有可移除的空格前綴，使用原名稱查詢。";CommitResolved(candidate,force);
   } catch(Exception e) { if(!closed && revision==resolveRevision) ShowMessage("無法核對物品名稱："+e.Message); }
  }
  /// <summary>
  /// Loads the affix catalog lazily, runs the resolver on the thread pool, and checks the revision
  /// after each await. The detail text is built even when nothing matched, so the user can see why.
  /// </summary>
  private async Task ResolveRareAsync(TradeSearch candidate,RareAffixMetadata metadata,int revision,bool force) {
   try {
    if(catalogTask==null || catalogTask.IsFaulted || catalogTask.IsCanceled)
     catalogTask=Task.Run(()=>RareAffixCatalog.LoadBundled(AppDomain.CurrentDomain.BaseDirectory),lifetime.Token);
    var catalog=await catalogTask;
    if(closed || revision!=resolveRevision) return;
    var result=await Task.Run(()=>RareAffixResolver.Resolve(candidate,metadata,catalog),lifetime.Token);
    if(closed || revision!=resolveRevision) return;
    affixInfo.Text=(metadata.IsFallback && result.MatchedCount>0?"已改為僅查詞綴；":"")+result.Summary;
    affixDetailText=result.Summary+"\r\n\r\n搜尋條件：包含已辨識的詞綴，數值可在官方市集調整。";
    if(metadata.IsFallback && result.MatchedCount>0) affixDetailText+="\r\n僅以詞綴搜尋，不限制物品名稱、種類或稀有度。";
    if(result.Unmatched.Count>0) affixDetailText+="\r\n\r\n未帶入：\r\n"+string.Join("\r\n",result.Unmatched);
    if(result.Ambiguous.Count>0) affixDetailText+="\r\n\r\n同文字詞綴：\r\n"+string.Join("\r\n",result.Ambiguous);
    affixDetails.Enabled=true;
    // When no affixes match, nothing is committed. resolved stays null and the external button
    // stays disabled.
    if(result.MatchedCount==0) { ShowMessage("沒有辨識到可查詢的詞綴。請確認物品已鑑定，或按「詞綴明細」查看內容。");return; }
    CommitResolved(result.Search,force);
   } catch(Exception e) { if(!closed && revision==resolveRevision) { affixInfo.Text="詞綴資料暫時無法使用";ShowMessage("無法完成詞綴查詢："+e.Message); } }
  }
  /// <summary>
  /// This is the single point where a resolved search becomes active. The league box is set to the
  /// search's league, so the box shows what was actually used.
  /// </summary>
  private void CommitResolved(TradeSearch search,bool force) {
   resolved=search;external.Enabled=true;
   heading.Text=incoming.ItemLabel+"   |   "+(selection.Automatic?"新賽季（自動）：":"本次手選聯盟：")+resolved.League;
   Text=incoming.ItemLabel+" — CSOOO專業輔助 1.8.3 交易查價";
   league.Text=resolved.League;NavigateResolved(force);
  }
  /// <summary>
  /// Treats the runtime as missing when the error text contains "WebView2" in any letter case, or
  /// the code 0x80040154.
  /// </summary>
  private static bool IsWebView2Missing(string error) {
   if (string.IsNullOrEmpty(error)) return false;
   return error.IndexOf("Webview2", StringComparison.OrdinalIgnoreCase) >= 0 || error.IndexOf("0x80040154", StringComparison.OrdinalIgnoreCase) >= 0;
  }
  /// <summary>
  /// isAutoInstallingWebView2 makes this run once at a time, because NavigateResolved, the
  /// session's Changed event and the button can all call it.
  /// </summary>
  private async Task TryAutoInstallWebView2Async(string originalError) {
   if (isAutoInstallingWebView2 || closed) return;
   isAutoInstallingWebView2 = true;
   installWebView.Visible = true;
   installWebView.Enabled = false;
   installWebView.Text = "安裝微軟組件中...";
   string tempFolder = null;
   try {
    ShowMessage("偵測到系統缺少微軟 WebView2 執行階段（網咖或精簡版系統常見）。\r\n\r\n" +
                "程式正在自動為您下載並安裝微軟官方輕量組件（約 15~30 秒，每台電腦僅需一次）...\r\n" +
                "安裝完成後將自動為您開啟內嵌交易頁面！\r\n\r\n" +
                "（如不想等待，可隨時點擊上方「開啟預設瀏覽器」立即查價）");
    status.Text = "正在自動下載微軟官方 WebView2 安裝程式...";
    // A random folder name under the temp path keeps the installer file apart from other files.
    // The finally block deletes the whole folder whether the install worked or not.
    tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    Directory.CreateDirectory(tempFolder);
    string tempInstaller = Path.Combine(tempFolder, "MicrosoftEdgeWebview2Setup.exe");
    // The OR adds TLS 1.2 to the protocols already enabled and does not replace them.
    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    using (var wc = new WebClient()) {
     await wc.DownloadFileTaskAsync(new Uri("https://go.microsoft.com/fwlink/p/?LinkId=2124703"), tempInstaller);
    }
    if (!File.Exists(tempInstaller)) {
     throw new FileNotFoundException("下載微軟 WebView2 安裝程式失敗。");
    }
    status.Text = "下載完成！正在背景安裝微軟 WebView2，請稍候約 15 秒...";
    ShowMessage("微軟官方組件下載完成！正在背景靜默安裝中（約 15 秒）...\r\n安裝完成後將自動載入官方交易頁面。\r\n\r\n（如不想等待，可隨時點擊上方「開啟預設瀏覽器」立即查價）");
    // The installer runs on a pool thread, so the UI stays responsive during the wait of up to 90
    // seconds. After the wait returns, the runtime is found out by restarting the browser, not by
    // the process exit code.
    await Task.Run(() => {
     var psi = new System.Diagnostics.ProcessStartInfo(tempInstaller, "/silent /install");
     psi.UseShellExecute = false;
     psi.CreateNoWindow = true;
     using (var proc = System.Diagnostics.Process.Start(psi)) {
      if (proc != null) proc.WaitForExit(90000); // Wait up to 90 s
     }
    });
    if (closed) return;
    status.Text = "微軟 WebView2 安裝完成！正在初始化內嵌瀏覽器...";
    ShowMessage("微軟 WebView2 安裝完成！正在啟動內嵌瀏覽器...");
    
    // Reset state and re-initialize!
    browserError = null;
    installWebView.Visible = false;
    if (browser != null) {
     // When a session exists, it is disposed in place of the browser, as Shutdown also does.
     try { content.Controls.Remove(browser.View); if (browserSession != null) browserSession.Dispose(); else browser.Dispose(); } catch {}
     browser = null;
    }
    browserSession = null;
    await InitializeBrowserAsync();
    // A runtime still missing after the install fails this install: the install that the failed
    // start asked for returned at once while this one ran, so the error and retry button come here.
    if (!closed && browserError != null && IsWebView2Missing(browserError)) throw new InvalidOperationException(browserError);
    if (!closed && browserSession != null && browserSession.Ready) {
     NavigateResolved(true);
    }
   } catch (Exception ex) {
    if (closed) return;
    // The original start-up error is restored, so the message and any later NavigateResolved call
    // deal with the runtime problem again.
    browserError = originalError;
    installWebView.Visible = true;
    installWebView.Enabled = true;
    installWebView.Text = "重試安裝微軟組件";
    ShowMessage("內嵌瀏覽器無法使用：" + originalError + "\r\n\r\n" +
                "自動安裝微軟組件未完成：" + ex.Message + "\r\n" +
                "請按上方「開啟預設瀏覽器」直接查看官方交易頁。");
    status.Text = "自動安裝失敗，請使用「開啟預設瀏覽器」查看。";
   } finally {
    isAutoInstallingWebView2 = false;
    if (tempFolder != null) {
     try { Directory.Delete(tempFolder, true); } catch {}
    }
   }
  }
  /// <summary>
  /// This is the point where the resolved search reaches the browser. With a start-up error, it
  /// either begins an install or shows the error instead. Before the session is ready, the search
  /// is still handed to it; the ClearPending calls made whenever resolved is reset are what drop
  /// it.
  /// </summary>
  private void NavigateResolved(bool force) {
   if (closed || resolved == null) return;
   if (browserError != null) {
    if (isAutoInstallingWebView2) return;
    if (IsWebView2Missing(browserError)) {
     TryAutoInstallWebView2Async(browserError);
     return;
    }
    ShowMessage("內嵌瀏覽器無法使用：" + browserError + "\r\n可按「開啟預設瀏覽器」查看官方交易頁。");
    return;
   }
   if (browserSession == null || !browserSession.Ready) {
    status.Text="正在準備內嵌瀏覽器；也可使用預設瀏覽器。";
    browserSession?.Navigate(resolved,force);return;
   }
   ShowBrowser();browserSession.Navigate(resolved,force);
  }
  /// <summary>
  /// NoInlining keeps the reference to WebViewTradeBrowser in a separate method, so if the type
  /// fails to load, the failure surfaces at the call inside InitializeBrowserAsync's try block.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private WebViewTradeBrowser CreateBrowser() {
   return new WebViewTradeBrowser();
  }
  private async Task InitializeBrowserAsync() {
   try {
    // The new view starts at the current zoom and is sent behind the message label. ShowBrowser
    // brings it to the front later.
    browser=CreateBrowser();browser.View.ZoomFactor=1+Math.Max(0,zoom.SelectedIndex)*.25;content.Controls.Add(browser.View);browser.View.SendToBack();
    // Navigation results only update the status when the browser's requested URL is the current
    // resolved URL. Results from earlier searches are ignored.
    browser.NavigationResult+=delegate(NavigationOutcome _,string text){if(!closed && resolved!=null && browser.RequestedSearch==resolved.Url.AbsoluteUri) ShowBrowser(text);};
    browser.Blocked+=delegate(string text){if(!closed)ShowBrowser(text);};
    browserSession=new BrowserSession(browser);
    browserSession.Changed+=delegate{
     if(closed) return;
     if(browserSession.Error != null) {
      browserError = browserSession.Error;
      if (IsWebView2Missing(browserError)) {
       TryAutoInstallWebView2Async(browserError);
       return;
      }
      ShowMessage("內嵌瀏覽器未啟動："+browserSession.Error+"\r\n可按「開啟預設瀏覽器」查看官方交易頁。");
     }
    };
    // Initialization waits up to 15 seconds. Only a ready session triggers a navigation, which
    // shows any search that was resolved while the browser was starting.
    await browserSession.InitializeAsync(WindowBehavior.ProfilePath,TimeSpan.FromSeconds(15));
    if(!closed && browserSession.Ready) NavigateResolved(false);
   } catch(Exception e) {
    if(!closed) {
     browserError=e.Message;
     if (IsWebView2Missing(browserError)) {
      TryAutoInstallWebView2Async(browserError);
      return;
     }
     ShowMessage("內嵌瀏覽器無法啟動："+e.Message+"\r\n可按「開啟預設瀏覽器」查看官方交易頁。");
    }
   }
  }
  private void OpenExternal() {
   if(closed || resolved==null || !parentAlive()) return;
   try {
    // The URL must pass the TradeUrls search check before it is handed to the shell. Any failure,
    // including a failure from Process.Start, only updates the status line.
    if(!TradeUrls.TrySearch(resolved.Url.AbsoluteUri,out _,out _))
     throw new InvalidOperationException("網址未通過官方搜尋檢查。");
    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(resolved.Url.AbsoluteUri){UseShellExecute=true});
    status.Text="已請預設瀏覽器開啟官方交易頁。此小窗不會匯入瀏覽器的登入資料。";
   } catch(Exception e) { status.Text="無法開啟預設瀏覽器："+e.Message; }
  }
  /// <summary>
  /// The message label is brought above the browser view. The status line gets the same text with
  /// CRLF pairs turned into spaces, so it fits on one line.
  /// </summary>
  private void ShowMessage(string text) { if(closed) return;message.Text=text;message.Visible=true;message.BringToFront();status.Text=text.Replace("\r\n"," "); }
  private void ShowBrowser(string text=null) { if(closed)return;if(text!=null)status.Text=text;message.Visible=false;browser?.View.BringToFront(); }
  private static Icon LoadWindowIcon() {
   using var stream=typeof(TradeForm).Assembly.GetManifestResourceStream("Elvivia.Trade.app.ico")
    ?? throw new InvalidOperationException("找不到 ELVIVIA 圖示。");
   // The icon is cloned so the returned Icon does not depend on the stream and source icon that
   // the using statements dispose.
   using var source=new Icon(stream);return (Icon)source.Clone();
  }
  protected override void Dispose(bool disposing) {
   base.Dispose(disposing);
   if(disposing) { windowIcon?.Dispose(); windowIcon=null; }
  }
  /// <summary>
  /// The closed flag makes repeat calls do nothing, and every handler checks it after an await.
  /// Cancelling lifetime stops queued catalog and resolver work. The browser is only disposed on
  /// its own when no session was created.
  /// </summary>
  private void Shutdown() { if(closed)return;closed=true;poll.Stop();poll.Dispose();lifetime.Cancel();browserSession?.Dispose();
   if(browserSession==null)browser?.Dispose();lifetime.Dispose(); }
 }
}
