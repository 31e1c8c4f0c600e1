/*
 * Window code-behind that only loads its XAML-defined layout.
 */
using System.Windows;

namespace CBT.Admin
{
    public partial class TestWindow : Window
    {
        public TestWindow()
        {
            InitializeComponent();
        }
    }
}
