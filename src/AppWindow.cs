using System.Windows.Forms;
internal sealed class AppWindow : Form {
    public AppWindow(Settings settings) { }
}
