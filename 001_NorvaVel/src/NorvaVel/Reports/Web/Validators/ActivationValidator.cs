/*
 * Checks the activation form: three identifiers must be present, and a password entered twice must
 * be at least eight characters in both fields, with a whole-object rule that the two copies match.
 */
using NorvaVel.Reports.Web.Models;
using FluentValidation;

namespace NorvaVel.Reports.Web.Validators
{
    public class ActivationValidator : AbstractValidator<ActivationViewModel>
    {
        public ActivationValidator()
        {
            RuleFor(x => x.Hash).NotNull();
            RuleFor(x => x.Token).NotNull();
            RuleFor(x => x.Token2).NotNull();
            RuleFor(x => x.Password).NotNull().MinimumLength(8);
            RuleFor(x => x.RePassword).NotNull().MinimumLength(8);

            // Runs on the whole model so the mismatch failure is filed under Password; two null
            // passwords compare equal here and leave only the NotNull failures.
            RuleFor(x => x)
                .Custom((x, context) =>
                {
                    if (x.Password != x.RePassword)
                    {
                        context.AddFailure("Password", "Passwords should match");
                    }

                });
        }
    }
}
