// Stand-in: EPPlus 4.5.3.3 lacks ExcelPackage.LicenseContext and SaveAsAsync (later versions have them); the admin app
// calls both. In the global namespace so that both `using OfficeOpenXml;` and fully qualified callers find them.
using OfficeOpenXml;

public static class ExcelPackageExtensions
{
    private static OfficeOpenXml.LicenseContext? _licenseContext;

    extension(ExcelPackage)
    {
        public static OfficeOpenXml.LicenseContext? LicenseContext
        {
            get => _licenseContext;
            set => _licenseContext = value;
        }
    }

    extension(ExcelPackage package)
    {
        public Task SaveAsAsync(FileInfo file) => Task.Run(() => package.SaveAs(file));
    }
}
