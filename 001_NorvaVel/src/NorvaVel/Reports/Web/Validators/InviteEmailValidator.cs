/*
 * Validates invitation addresses one at a time and, through a list validator, every entry of a
 * submitted list using the same per-address rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaVel.Reports.Core.Models;
using FluentValidation;
using FluentValidation.Internal;
using FluentValidation.Validators;

namespace NorvaVel.Reports.Web.Validators
{
    public class InviteEmailValidator : AbstractValidator<InviteEmail>
    {
        public InviteEmailValidator()
        {
            // The extra dot test runs before the loose format check, so "a@b" is rejected while
            // "a.b@c" passes because the dot may sit anywhere; the null guard keeps Must from
            // throwing.
            RuleFor(x => x.Value).NotNull().Must(m => m != null && m.Contains(".")).EmailAddress(EmailValidationMode.AspNetCoreCompatible);
        }
    }

    public class InviteEmailListValidator : AbstractValidator<List<InviteEmail>>
    {
        public InviteEmailListValidator()
        {
            // Applies the element validator to each item of the list itself; an empty list
            // produces no failures.
            RuleForEach(x => x)
                .SetValidator(new InviteEmailValidator());
        }
    }
}
