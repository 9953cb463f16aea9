/*
 * Checks a password reset form: both entries present, at least eight characters, and equal.
 */
using NorvaVel.Reports.Web.Models;
using FluentValidation;

namespace NorvaVel.Reports.Web.Validators;

public class PasswordValidator : AbstractValidator<PasswordResetViewModel>
{
  public PasswordValidator()
  {
    RuleFor(x => x.Password).NotNull().MinimumLength(8);
    RuleFor(x => x.RePassword).NotNull().MinimumLength(8);
    // Runs on the whole model, and a mismatch is attached to the Password field.
    RuleFor(x => x).Custom((x, context) =>
    {
      if (x.Password != x.RePassword)
      {
        context.AddFailure("Password", "Passwords should match");
      }

    });
  }
}
