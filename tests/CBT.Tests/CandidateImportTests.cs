using System.Reflection;
using CBT.Admin.ViewModels;

namespace CBT.Tests;

/// <summary>
/// Passport upload (Candidates › Upload Passports): each photo file is matched to its candidate's registration number
/// </summary>
public class CandidateImportTests
{
    [Fact]
    public void PassportFileName_WithSeparatorsInTheRegistrationNumber_MatchesThatCandidate()
    {
        var registered = new HashSet<string>(new[] { "REG-2024-001", "REG", "CSC.19.042" }, StringComparer.OrdinalIgnoreCase);
        var viewModel = new UploadPassportsViewModel(null!);
        var extract = typeof(UploadPassportsViewModel).GetMethod("ExtractRegistrationNumber", BindingFlags.Instance | BindingFlags.NonPublic)!;

        Assert.Equal(new[] { "REG-2024-001", "csc.19.042" },
            new[] { "REG-2024-001", "csc.19.042" }.Select(name => extract.Invoke(viewModel, new object[] { name, (Func<string, bool>)registered.Contains })));
    }
}
