// Stand-in for the WebView2 package (a renderer, not rebuilt here) with the members that Launcher.cs uses: a page shows as
// its text and a button per <a href>, which navigates, or for target="_blank" raises NewWindowRequested.
// With the environment variable WEBVIEW2_MISSING=1 it reports no runtime, for the launcher's first run.
using System; using System.Net; using System.Net.Http; using System.Text.RegularExpressions; using System.Threading.Tasks; using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    /// <summary>
    /// WebView2 passes its inner panel to CoreWebView2 on the first EnsureCoreWebView2Async, and
    /// each Navigate that is not cancelled clears that panel before adding the page's label and
    /// link buttons.
    /// </summary>
    public class WebView2RuntimeNotFoundException : Exception {}
    public class CoreWebView2Environment {
        public static string GetAvailableBrowserVersionString() { if (Environment.GetEnvironmentVariable("WEBVIEW2_MISSING")=="1") throw new WebView2RuntimeNotFoundException(); return "0.0 (stand-in)"; }
        /// <summary>
        /// This ignores its argument, unlike the real CreateAsync, which keeps the browser's
        /// profile data in the given user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string userDataFolder=null) { return Task.FromResult(new CoreWebView2Environment()); }
    }
    public class CoreWebView2Settings { public bool AreDevToolsEnabled { get; set; } public bool IsStatusBarEnabled { get; set; } }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public class CoreWebView2 {
        readonly Control page;
        internal CoreWebView2(Control page) { this.page=page; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public async void Navigate(string uri) {
            var start=new CoreWebView2NavigationStartingEventArgs{Uri=uri}; NavigationStarting?.Invoke(this,start); if (start.Cancel) return;
            string html, text; MatchCollection links=null;
            try {
                using (var handler=new HttpClientHandler{UseProxy=false}) using (var http=new HttpClient(handler)) html=await http.GetStringAsync(uri);
                text=WebUtility.HtmlDecode(Regex.Replace(html,"<[^>]*>","")).Trim(); links=Regex.Matches(html,"<a\\s[^>]*href=\"([^\"]*)\"[^>]*>(.*?)</a>");
            } catch (Exception ex) { text=ex.Message; }
            page.Controls.Clear(); page.Controls.Add(new Label{Text=text, AutoSize=true});
            if (links!=null) foreach (Match m in links) {
                var target=new Uri(new Uri(uri),WebUtility.HtmlDecode(m.Groups[1].Value)).AbsoluteUri; var blank=m.Value.Contains("target=\"_blank\"");
                var b=new Button{Text=WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value,"<[^>]*>","")), AutoSize=true};
                b.Click += (s,e)=>{ if (!blank) Navigate(target); else NewWindowRequested?.Invoke(this,new CoreWebView2NewWindowRequestedEventArgs{Uri=target}); }; page.Controls.Add(b);
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;
    public class WebView2 : Control {
        readonly FlowLayoutPanel page=new FlowLayoutPanel{Dock=DockStyle.Fill, AutoScroll=true};
        public WebView2() { Controls.Add(page); }
        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// The environment argument is ignored here, while the real control initializes with it.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) { if (CoreWebView2==null) CoreWebView2=new CoreWebView2(page); return Task.CompletedTask; }
    }
}
