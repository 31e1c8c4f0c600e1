// Stand-in for the MaterialDesignThemes package, which is not served here:
// maps the package's XAML namespace onto this library so xmlns:materialDesign resolves.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
