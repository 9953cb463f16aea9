/*
 * Validates a profile password change: user id and both new entries need at least eight
 * characters, the entries must match, and the new password must differ from the current one.
 */
using NorvaVel.Reports.Web.Models;
using FluentValidation;

namespace NorvaVel.Reports.Web.Validators;

public class ProfilePasswordValidator : AbstractValidator<ProfilePasswordViewModel>
{
  public ProfilePasswordValidator()
  {
    RuleFor(x => x.UserId).NotNull().MinimumLength(8);
    RuleFor(x => x.Password).NotNull().MinimumLength(8); ;
    RuleFor(x => x.RePassword).NotNull().MinimumLength(8);
    // Both custom checks report with an empty property name, so they attach to no field.
    RuleFor(x => x).Custom((x, context) =>
    {
      if (x.Password != x.RePassword)
      {
        context.AddFailure("", "Passwords and RePassword should match");
      }


    });
    RuleFor(x => x).Custom((x, context) =>
    {
      if (x.CurrentPassword == x.Password)
      {
        context.AddFailure("",
          "Current Password and new Passwords should be different");
      }


    });
  }
}
