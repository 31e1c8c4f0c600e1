namespace CBT.Shared.Models;

public enum UserRole
{
    Admin = 1,
    Teacher = 2,
    Student = 3
}
