/*
 * One key/value setting, grouped by category (Server by default), with a data type name (String by
 * default), a description and the time and user of the last change.
 */
namespace CBT.Shared.Models;

public class SystemSettings
{
    public int Id { get; set; }
    public string SettingKey { get; set; } = string.Empty;
    public string? SettingValue { get; set; }
    public string Category { get; set; } = "Server";
    public string? Description { get; set; }
    public string DataType { get; set; } = "String";
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
    public int? ModifiedBy { get; set; }
}
