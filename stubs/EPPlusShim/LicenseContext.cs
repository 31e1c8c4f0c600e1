// Stand-in: EPPlus 4.5.3.3 has no LicenseContext (later versions do); the admin app sets it before using ExcelPackage.
namespace OfficeOpenXml;

public enum LicenseContext
{
    Commercial
}
