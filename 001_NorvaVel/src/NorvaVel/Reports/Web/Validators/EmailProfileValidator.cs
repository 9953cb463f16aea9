/*
 * Validates an email profile: a sender address is always required, the transport enum picks which
 * connection fields are checked, and all three templates must be present, at least three
 * characters long and contain their own placeholder token.
 */
using NorvaVel.Reports.Core.Models;
using FluentValidation;
using FluentValidation.Validators;
using System;
using System.Linq;

namespace NorvaVel.Reports.Web.Validators
{
    public class EmailProfileValidator : AbstractValidator<EmailProfileViewModel>
    {
        public EmailProfileValidator()
        {
            // AspNetCoreCompatible mode only requires a single @ that is neither first nor last,
            // so "a@b" is accepted.
            RuleFor(x => x.FromEmail)
                .NotNull()
                .EmailAddress(EmailValidationMode.AspNetCoreCompatible);

            RuleFor(x => x.Transport)
                .IsInEnum();

            // Rules inside When run only for the matching transport, so Graph credentials are
            // ignored for SMTP and vice versa.
            When(x => x.Transport == EmailTransport.Smtp, () =>
            {
                // WithMessage attaches only to MinimumLength; a null server gets the default
                // NotNull text, while "ab" gets the custom message.
                RuleFor(x => x.SmtpServer)
                    .NotNull()
                    .MinimumLength(3)
                    .WithMessage("'Mail Server address' must not be empty.");
            });

            // NotEmpty also rejects empty and whitespace-only strings, which NotNull would let
            // through.
            When(x => x.Transport == EmailTransport.MicrosoftGraph, () =>
            {
                RuleFor(x => x.GraphTenantId)
                    .NotEmpty()
                    .WithMessage("Tenant ID is required for Microsoft Graph.");
                RuleFor(x => x.GraphClientId)
                    .NotEmpty()
                    .WithMessage("Client ID is required for Microsoft Graph.");
                RuleFor(x => x.GraphClientSecret)
                    .NotEmpty()
                    .WithMessage("Client Secret is required for Microsoft Graph.");
                // Adds a second rule on FromEmail under Graph, so a missing sender can yield both
                // the general and the Graph-specific message.
                RuleFor(x => x.FromEmail)
                    .NotEmpty()
                    .WithMessage("Sender Mailbox is required for Microsoft Graph.");
            });

            // Each template has a length rule here and a placeholder rule below; a null template
            // fails NotNull in both and the Must as well, giving three messages.
            RuleFor(x => x.EmailTemplate)
                .NotNull()
                .MinimumLength(3)
                .WithMessage("'Invite Users Email template must not be empty.");

            RuleFor(x => x.PasswordResetEmailTemplate)
                .NotNull()
                .MinimumLength(3)
                .WithMessage("'Reset Password Email template must not be empty.");

            RuleFor(x => x.ForgotUsernameEmailTemplate)
                .NotNull()
                .MinimumLength(3)
                .WithMessage("'Forgot Username Email template must not be empty.");

            // The null check inside Must is needed because NotNull does not stop the chain;
            // Contains is case-sensitive, so "[@passwordresetlink]" fails.
            RuleFor(x => x.PasswordResetEmailTemplate)
                .NotNull()
                .Must(t => t != null && t.Contains("[@PasswordResetLink]"))
                .WithMessage("'Reset Password Email MUST contain a URL with reset password reserved word: [@PasswordResetLink].");

            RuleFor(x => x.ForgotUsernameEmailTemplate)
                .NotNull()
                .Must(t => t != null && t.Contains("[@ForgotUsername]"))
                .WithMessage("'Forgot Username Email MUST contain a URL with forgot username reserved word: [@ForgotUsername].");

            RuleFor(x => x.EmailTemplate)
                .NotNull()
                .Must(t => t != null && t.Contains("[@InvitationLink]"))
                .WithMessage("'Email MUST contain a URL with activation link reserved word: [@InvitationLink].");
        }
    }
}
