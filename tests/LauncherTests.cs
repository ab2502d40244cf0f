/*
 * These tests build the Launcher form by reflection and drive it from this thread, pumping
 * WinForms messages until a condition holds or 30 seconds pass. They read its private fields view,
 * status and retry, and they find page content through the panel that the WebView2 stub fills. A
 * timer closes every other open form and records its caption in boxes, so each test can check
 * which prompts appeared. Files under site/ and client-data/ are hidden, restored or written to
 * steer the launcher into each case.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Threading; using System.Windows.Forms;
using Xunit;

// One class: the tests share the service's port. Each runs the real Launcher from the output, where tools/ and site/ lie,
// and leaves the service stopped.
public class LauncherTests : IDisposable {
    const string Origin="http://127.0.0.1:13200";
    /// <summary>
    /// The tests write the active and preparing flags into control.json to set the class state the
    /// launcher checks when it closes.
    /// </summary>
    static readonly string Root=AppDomain.CurrentDomain.BaseDirectory, State=Path.Combine(Root,"site","portal","control.json");
    readonly List<string> boxes=new List<string>();
    System.Windows.Forms.Timer answer;
    public void Dispose() { answer?.Dispose(); }
    /// <summary>
    /// GetField returns null for an unknown name, so a renamed field in Launcher fails here with a
    /// NullReferenceException.
    /// </summary>
    static T Get<T>(Form f, string name) { return (T)f.GetType().GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(f); }
    /// <summary>
    /// The condition is checked before each 20 ms sleep, so a condition that already holds returns
    /// without pumping any messages.
    /// </summary>
    static void Pump(Func<bool> done) { for (var until=DateTime.Now.AddSeconds(30); !done(); Thread.Sleep(20)) { Assert.True(DateTime.Now<until,"timed out"); Application.DoEvents(); } }
    static Control.ControlCollection Page(Form f) { return Get<Control>(f,"view").Controls[0].Controls; }
    static bool Showing(Form f, string title) { return Page(f).OfType<Label>().Any(l=>l.Text.StartsWith(title)); }
    static void Click(Control.ControlCollection controls, string text) { controls.OfType<Button>().First(b=>b.Text==text).PerformClick(); }
    static void Quit(Form f) { f.Close(); Pump(()=>f.IsDisposed); }
    Form Open() {
        // Continuations of Launcher's awaits and of the stub's async void Navigate post to this
        // context, so they run inside Pump's DoEvents on this thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // The true argument lets Activator use a non-public constructor.
        var f=(Form)Activator.CreateInstance(Type.GetType("Launcher, Launcher"),true);
        // Under Mono a message box is a form: note its caption and close it, which answers Cancel or No.
        if (answer==null) { answer=new System.Windows.Forms.Timer{Interval=100}; answer.Tick+=(s,e)=>{ foreach (var b in Application.OpenForms.Cast<Form>().Where(x=>x.GetType()!=f.GetType()).ToList()) { boxes.Add(b.Text); b.Close(); } }; answer.Start(); }
        f.Show(); return f;
    }

    [Fact] public void StartsTheServiceAndTheButtonsLoadTheirPages() {
        var f=Open(); Pump(()=>Showing(f,"启动中心")); Assert.False(Get<Label>(f,"status").Visible);
        // The stub's panel sits inside view, so the only FlowLayoutPanel placed directly on the
        // form holds the launcher's navigation buttons.
        foreach (var title in new[]{"课程笔记","我的账号","启动中心"}) { Click(f.Controls.OfType<FlowLayoutPanel>().Single().Controls,title); Pump(()=>Showing(f,title)); }
        Quit(f);
    }

    [Fact] public void AFailedStartOffersRetry() {
        // Hiding the script makes the start fail, and it is restored before Retry is pressed, so
        // the second start succeeds.
        var script=Path.Combine(Root,"tools","Launch.ps1"); File.Move(script,script+".hidden"); Form f;
        try { f=Open(); Pump(()=>Get<Button>(f,"retry").Visible); Assert.StartsWith("启动未完成：本机服务启动失败",Get<Label>(f,"status").Text); }
        finally { File.Move(script+".hidden",script); }
        Get<Button>(f,"retry").PerformClick(); Pump(()=>Showing(f,"启动中心")); Quit(f);
    }

    [Fact] public void WithoutTheRuntimeTheStartAsksFirst() {
        Environment.SetEnvironmentVariable("WEBVIEW2_MISSING","1");
        // The one prompt is closed by the timer, which declines it, so the start stops with Retry
        // shown.
        try { var f=Open(); Pump(()=>Get<Button>(f,"retry").Visible); Assert.Equal("需要安装微软界面运行组件（首次使用一次）。",Get<Label>(f,"status").Text); Assert.Equal(new[]{"首次准备"},boxes); Quit(f); }
        finally { Environment.SetEnvironmentVariable("WEBVIEW2_MISSING",null); }
        Assert.False(File.Exists(Path.Combine(Root,"client-data","service.pid")));
    }

    [Fact] public void LinksAndPopUpsStayOnTheService() {
        File.WriteAllText(Path.Combine(Root,"site","links.html"),"链接 <a href=\"/portal/account\">a</a> <a href=\"https://example.com/\">b</a> <a href=\"http://127.0.0.1:13201/\">c</a> <a href=\"/portal/account\" target=\"_blank\">d</a> <a href=\"https://example.com/\" target=\"_blank\">e</a>");
        var f=Open(); Pump(()=>Showing(f,"启动中心")); var core=Get<Microsoft.Web.WebView2.WinForms.WebView2>(f,"view").CoreWebView2;
        // This handler is added after the launcher's own, so e.Cancel already holds the launcher's
        // decision when the URI is recorded.
        var seen=new List<string>(); core.NavigationStarting += (s,e)=>seen.Add(e.Uri+(e.Cancel?" dropped":""));
        foreach (var link in "abcde") {
            // A cancelled navigation leaves the links page in place, so the page is reloaded only
            // after a link has moved away from it.
            if (!Showing(f,"链接")) { core.Navigate(Origin+"/links"); Pump(()=>Showing(f,"链接")); }
            Click(Page(f),link+""); if (link=='a'||link=='d') Pump(()=>Showing(f,"我的账号"));
        }
        // For a and d, account loads; d arrives as a pop-up, which the launcher turns into a
        // navigation. b and c are cancelled and listed as dropped, and e, an external pop-up,
        // starts no navigation at all.
        Assert.Equal(new[]{Origin+"/links",Origin+"/portal/account",Origin+"/links","https://example.com/ dropped","http://127.0.0.1:13201/ dropped",Origin+"/portal/account",Origin+"/links"},seen);
        Assert.Equal(new[]{"外部链接"},boxes); Quit(f);
    }

    [Fact] public void ClosesOnlyWhenNoClassIsRunning() {
        var pid=Path.Combine(Root,"client-data","service.pid");
        try {
            var f=Open(); Pump(()=>Showing(f,"启动中心"));
            // While the class is still preparing, closing succeeds and leaves the pid file in
            // place.
            File.WriteAllText(State,"{\"active\":false,\"preparing\":true}"); Quit(f); Assert.True(File.Exists(pid));
            f=Open(); Pump(()=>Showing(f,"启动中心"));
            // While a class is active, closing is refused and the form stays open.
            File.WriteAllText(State,"{\"active\":true,\"preparing\":false}"); f.Close(); Pump(()=>boxes.Contains("课堂仍在运行"));
            // With the pid file hidden, closing gives a prompt, and the form is still visible
            // afterwards.
            File.WriteAllText(State,"{\"active\":false,\"preparing\":false}"); File.Move(pid,pid+".hidden"); f.Close(); Pump(()=>boxes.Contains("退出提示"));
            File.Move(pid+".hidden",pid); Assert.True(f.Visible); Quit(f); Assert.False(File.Exists(pid));
        } finally { File.WriteAllText(State,"{\"active\":false,\"preparing\":false}"); }
    }
}
