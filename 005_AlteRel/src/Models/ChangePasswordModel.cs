/*
 * Carries a current password and a new one for a password change.
 */
namespace AlteRel.Models;

public class ChangePasswordModel
{
    public string? currentPassword { get; set; }
    public string? newPassword { get; set; }
}
