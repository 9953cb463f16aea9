/*
 * Holds two named rule sets for user updates; callers must name one when validating, since rules
 * inside a rule set do not run by default.
 */
using NorvaVel.Reports.Web.Models;
using FluentValidation;

namespace NorvaVel.Reports.Web.Validators;

public class UserUpdateValidator : AbstractValidator<UserUpdateViewModel>
{
  public UserUpdateValidator()
  {
    RuleSet("UserUpdate", () =>
    {
      RuleFor(x => x.UserId).NotNull().MinimumLength(8);
      RuleFor(x => x.Email).NotNull().EmailAddress().MinimumLength(5);
      RuleForEach(x => x.Roles).NotNull();
    });
    // Same as UserUpdate, minus the Roles check.
    RuleSet("ProfilUpdate", () =>
    {
      RuleFor(x => x.UserId).NotNull().MinimumLength(8);
      RuleFor(x => x.Email).NotNull().EmailAddress().MinimumLength(5);
    });
  }
}
