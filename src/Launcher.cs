/*
 * Hosts the pages of a local web service in a WebView2 window. On first show, Start makes sure the
 * WebView2 runtime is present, downloading and installing it when missing. It then runs a
 * PowerShell script to start the local service, creates the browser once and opens the host page.
 * Closing is cancelled and checked asynchronously: the window asks the service's control endpoint,
 * using a key read from disk, whether a session is active. It then runs a stop script and only
 * afterwards closes for real.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

class Launcher : Form {
    const string Origin = "http://127.0.0.1:13200";
    readonly string root;
    readonly WebView2 view = new WebView2();
    readonly Label status = new Label();
    readonly Button retry = new Button();
    /// <summary>
    /// ready turns true once the WebView2 core exists and its handlers are attached. closing lets
    /// the final Close pass through OnClosing. checkingClose drops extra close requests while a
    /// check is still pending.
    /// </summary>
    bool ready, closing, checkingClose;
    public Launcher() {
        root = AppDomain.CurrentDomain.BaseDirectory;
        Text = "usm学习助手"; Width = 1180; Height = 820; MinimumSize = new System.Drawing.Size(820,620);
        StartPosition = FormStartPosition.CenterScreen; Font = new System.Drawing.Font("Microsoft YaHei UI", 10);
        var nav = new FlowLayoutPanel{Dock=DockStyle.Top, Height=48, Padding=new Padding(8)};
        foreach (var item in new[]{new[]{"启动中心","/portal/host"},new[]{"课程笔记","/"},new[]{"我的账号","/portal/account"}}) {
            // Clicks before ready are ignored, because CoreWebView2 is null until Start has
            // created it.
            var link=item[1]; var b=new Button{Text=item[0], AutoSize=true}; b.Click += (s,e)=>{ if(ready) view.CoreWebView2.Navigate(Origin+link); }; nav.Controls.Add(b);
        }
        status.Text="正在启动学习助手…"; status.Dock=DockStyle.Top; status.Height=54; status.Padding=new Padding(16,12,0,0);
        retry.Text="重试"; retry.Dock=DockStyle.Bottom; retry.Height=40; retry.Visible=false; retry.Click += async (s,e)=>await Start();
        view.Dock=DockStyle.Fill; Controls.Add(view); Controls.Add(status); Controls.Add(nav); Controls.Add(retry);
        Shown += async (s,e)=>await Start(); FormClosing += OnClosing;
    }
    async Task Start() {
        retry.Visible=false; status.Visible=true;
        try {
            var runtimeMissing=false;
            // The only runtime check is whether this call throws WebView2RuntimeNotFoundException.
            try { CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch (WebView2RuntimeNotFoundException) { runtimeMissing=true; }
            if (runtimeMissing) {
                status.Text="需要安装微软界面运行组件（首次使用一次）。";
                if (MessageBox.Show("需要下载微软 WebView2 组件来显示软件界面。现在安装？", "首次准备", MessageBoxButtons.OKCancel)!=DialogResult.OK) { retry.Visible=true; return; }
                Directory.CreateDirectory(Path.Combine(root,"downloads")); var setup=Path.Combine(root,"downloads","MicrosoftEdgeWebview2Setup.exe");
                // Progress events update the status label while the installer is saved under the
                // downloads folder.
                using (var client=new WebClient()) { client.DownloadProgressChanged += (s,e)=>status.Text="正在下载界面组件："+e.ProgressPercentage+"%"; await client.DownloadFileTaskAsync("https://go.microsoft.com/fwlink/p/?LinkId=2124703",setup); }
                status.Text="正在校验并安装微软界面组件…";
                var install=new Process{StartInfo=new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -File \""+Path.Combine(root,"tools","Install-WebView.ps1")+"\"")
                    {UseShellExecute=false,CreateNoWindow=true}}; using (install) { install.Start(); await Task.Run(()=>install.WaitForExit()); if (install.ExitCode!=0) throw new Exception("界面组件安装失败，请检查网络后重试。"); }
            }
            status.Text="正在启动本机课堂服务…";
            var proc = new Process { StartInfo=new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -File \""+Path.Combine(root,"tools","Launch.ps1")+"\" -NoBrowser -WebOnly")
                { UseShellExecute=false, CreateNoWindow=true } };
            // The service script must exit with code 0 before any browser work starts.
            using (proc) { proc.Start(); await Task.Run(()=>proc.WaitForExit()); if (proc.ExitCode!=0) throw new Exception("本机服务启动失败，请检查安装目录中的日志。"); }
            // A retry after the browser exists skips this block, so the handlers are never
            // attached twice.
            if (!ready) {
                var env = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(root,"client-data","desktop-profile"));
                await view.EnsureCoreWebView2Async(env);
                view.CoreWebView2.Settings.AreDevToolsEnabled=false; view.CoreWebView2.Settings.IsStatusBarEnabled=false;
                view.CoreWebView2.NavigationStarting += (s,e)=>{ Uri u; if (!(Uri.TryCreate(e.Uri,UriKind.Absolute,out u) && u.GetLeftPart(UriPartial.Authority)==Origin)) { e.Cancel=true; if(u!=null&&u.Scheme=="https"&&MessageBox.Show("在浏览器打开外部链接？\n"+u.Host,"外部链接",MessageBoxButtons.YesNo)==DialogResult.Yes) Process.Start(new ProcessStartInfo(e.Uri){UseShellExecute=true}); } };
                // Every new window is suppressed, and only targets starting with Origin plus a
                // slash load in this view.
                view.CoreWebView2.NewWindowRequested += (s,e)=>{e.Handled=true; if(e.Uri.StartsWith(Origin+"/",StringComparison.Ordinal)) view.CoreWebView2.Navigate(e.Uri);};
                ready=true;
            }
            view.CoreWebView2.Navigate(Origin+"/portal/host"); status.Visible=false;
        } catch (Exception ex) { status.Text="启动未完成："+ex.Message; retry.Visible=true; }
    }
    /// <summary>
    /// The handler returns to WinForms at its first await, so Cancel has to be set before any
    /// await, and the real close happens through a second Close call.
    /// </summary>
    async void OnClosing(object sender, FormClosingEventArgs e) {
        if (!closing && ready) {
            e.Cancel=true;
            if (checkingClose) return;
            checkingClose=true;
            try {
                bool preparing=false;
                using (var handler=new HttpClientHandler{UseProxy=false}) using (var http=new HttpClient(handler)) {
                    // A missing key file throws here, and the outer catch keeps the window open.
                    http.Timeout=TimeSpan.FromSeconds(5); http.DefaultRequestHeaders.Add("x-zenderia-control", File.ReadAllText(Path.Combine(root,"client-data","control.key")).Trim());
                    // Plain substring checks on the raw JSON, so they match only this exact
                    // spacing. An active session blocks closing, and preparing skips the stop
                    // script.
                    using(var response=await http.GetAsync(Origin+"/portal/control")) { response.EnsureSuccessStatusCode(); var json=await response.Content.ReadAsStringAsync(); preparing=json.Contains("\"preparing\":true"); if(json.Contains("\"active\":true")) { MessageBox.Show("请先结束录音并保存，同时让手机或iPad退出登录，再关闭软件。","课堂仍在运行"); checkingClose=false; return; } }
                }
                if (!preparing) { try {
                    var stop=new Process{StartInfo=new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -File \""+Path.Combine(root,"tools","Stop.ps1")+"\" -Quiet")
                        {UseShellExecute=false,CreateNoWindow=true}}; using (stop) { stop.Start(); await Task.Run(()=>stop.WaitForExit()); if(stop.ExitCode!=0) { MessageBox.Show("后台任务尚未停止，请稍后重试。","退出提示"); checkingClose=false; return; } }
                } catch { checkingClose=false; return; } }
            } catch { MessageBox.Show("无法确认课堂状态，请检查连接并保存录音后再退出。","关闭软件"); checkingClose=false; return; }
            // Setting closing first makes the re-entered handler skip the check and let the form
            // close.
            closing=true; Close();
        }
    }
    [STAThread]
    static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Launcher()); }
}
