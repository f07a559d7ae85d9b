using System.Reflection;
using System.Windows.Forms;

namespace LormeRo
{
    /// <summary>
    /// Shows the product name, version, copyright and description from the assembly's attributes.
    /// </summary>
    partial class AboutBox : Form
    {
        public AboutBox()
        {
            // Must run first, because the labels and text box filled below are created here and
            // are null before it.
            InitializeComponent();

            var assembly = Assembly.GetExecutingAssembly();
            var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "";
            this.Text = string.Format("About {0}", product);
            this.labelProductName.Text = product;
            this.labelVersion.Text = string.Format("Version {0}", assembly.GetName().Version);
            this.labelCopyright.Text = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
            this.textBoxDescription.Text = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "";
        }
    }
}
