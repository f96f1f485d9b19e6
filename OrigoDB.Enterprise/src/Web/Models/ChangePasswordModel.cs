/*
 * Password-change form model; IsModelValid records too-short passwords and non-identical copies
 * (ordinal, case-sensitive), passing only without errors.
 */
using System;

namespace OrigoDB.Enterprise.Web.Models
{
  public class ChangePasswordModel : NancyModel
  {
    public string Password { get; set; }
    public string PasswordCopy { get; set; }

    public bool IsModelValid()
    {
      if (Password.Length < 6)
        Errors.Add("Password to short");

      if (String.CompareOrdinal(Password, PasswordCopy) != 0)
        Errors.Add("Both password fields must contain the same password.");

      return !HasErrors;
    } 
  }
}
