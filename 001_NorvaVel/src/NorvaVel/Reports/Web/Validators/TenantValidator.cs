/*
 * Validates tenant setup: a positive company id and minimum lengths of eight for the license key,
 * five for the email domain and two for the registration password.
 */
using NorvaVel.Reports.Core.Models;
using FluentValidation;

namespace NorvaVel.Reports.Web.Validators;

public class TenantValidator : AbstractValidator<TenantViewModel>
{
  public TenantValidator()
  {
    RuleFor(x => x.CompanyId).GreaterThan(0).WithMessage("'Company Id' must not be empty.");
    RuleFor(x => x.LicenseKey).NotNull().MinimumLength(8).WithMessage("'License Key' must not be empty.");
    RuleFor(x => x.EmailDomain).NotNull().MinimumLength(5).WithMessage("'Email Domains' must not be empty.");
    RuleFor(x => x.RegistrationPW).NotNull().MinimumLength(2).WithMessage("'Please enter registration password.");
  }
}
