/*
 * Checks the emailed password-reset form: hash and token must be present, both password fields
 * need at least eight characters, and a whole-object rule requires the two copies to be equal.
 */
using NorvaVel.Reports.Web.Models;
using FluentValidation;

namespace NorvaVel.Reports.Web.Validators
{
    public class EmailPasswordResetValidator : AbstractValidator<EmailPasswordResetViewModel>
    {
        public EmailPasswordResetValidator()
        {
            RuleFor(x => x.Hash).NotNull();
            RuleFor(x => x.Token).NotNull();
            RuleFor(x => x.Password).NotNull().MinimumLength(8);
            RuleFor(x => x.RePassword).NotNull().MinimumLength(8);

            RuleFor(x => x)
                .Custom((x, context) =>
                {
                    // Plain string inequality is ordinal and case-sensitive, so "Secret123"
                    // against "secret123" adds a failure keyed to Password.
                    if (x.Password != x.RePassword)
                    {
                        context.AddFailure("Password", "Passwords should match");
                    }

                });
        }
    }
}
