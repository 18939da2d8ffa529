// Stand-in for the installed learning client, which is another program: it only opens its window.
using System.Windows.Forms;
static class Launcher { static void Main() { Application.Run(new Form { Text = "ZENDERIA-Launcher" }); } }
