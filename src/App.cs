using Xamarin.Forms;

namespace BVDeviceMonitor
{
    public class App : Application
    {
        public App()
        {
            MainPage = new ContentPage { Content = new HybridWebView { Uri = "index.html" } };
        }
    }
}
