/*
 * Checks an admin password change: the user id and both password entries need at least eight
 * characters, and a whole-object rule reports mismatched entries under Password.
 */
using NorvaVel.Reports.Web.Models;
using FluentValidation;

namespace NorvaVel.Reports.Web.Validators
{
    public class PasswordResetValidator : AbstractValidator<PasswordResetViewModel>
    {
        public PasswordResetValidator()
        {
            RuleFor(x => x.UserId).NotNull().MinimumLength(8);
            RuleFor(x => x.Password).NotNull().MinimumLength(8);
            // Each WithMessage overrides only the validator just before it, so null and too-short
            // values get separate custom texts.
            RuleFor(x => x.RePassword).NotNull().WithMessage("'RePassword' must not be empty.").MinimumLength(8).WithMessage("'RePassword' must have min. 8 chars.");

            RuleFor(x => x)
                .Custom((x, context) =>
                {
                    if (x.Password != x.RePassword)
                    {
                        context.AddFailure("Password", "'Passwords' should match.");
                    }

                });
        }
    }
}
