/*
 * Three roles; every other name is an alias for Admin's, Teacher's or Student's value.
 */
namespace CBT.Shared.Models;

public enum UserRole
{
    Admin = 1,
    Teacher = 2,
    Student = 3,
    Administrator = Admin,
    Staff = Teacher,
    Candidate = Student,
    User = Student,
    ExamUser = Student
}
