/*
 * Validates a registration form's company id, license key, password and email.
 */
using NorvaVel.Reports.Core.Models;
using FluentValidation;

namespace NorvaVel.Reports.Web.Validators;

public class RegistrationValidator : AbstractValidator<RegistrationViewModel>
{
  public RegistrationValidator()
  {
    RuleFor(x => x.CompanyId).NotNull();
    // WithMessage replaces only the MinimumLength message; a null key still gets NotNull's default
    // text.
    RuleFor(x => x.Key).NotNull().MinimumLength(8).WithMessage("'License Key' must not be empty.");
    RuleFor(x => x.Password).NotNull().MinimumLength(3).WithMessage("'Registration Password' must not be empty.");
    RuleFor(x => x.Email).NotNull().EmailAddress();
  }
}
