/*
 * Checks that a report assignment has a report name plus at least one role, connection and type,
 * with each gap reported under its own key.
 */
using NorvaVel.Reports.Core.Models;
using FluentValidation;
using System;
using System.Linq;

namespace NorvaVel.Reports.Web.Validators;

public class ReportItemValidator : AbstractValidator<ReportItem>
{
  public ReportItemValidator()
  {
        RuleFor(x => x).Custom((x, context) =>
    {
      // Names wins when it is non-empty; otherwise a non-blank Name becomes a one-item list.
      var names =
        (x.Names != null && x.Names.Any())
          ? x.Names
          : !string.IsNullOrWhiteSpace(x.Name)
            ? new[] {x.Name}
            : Array.Empty<string>();

      // For example, ["A", " ", "A"] becomes ["A"], and an all-blank Names list fails without
      // falling back to Name.
      names = names
        .Where(r => !string.IsNullOrWhiteSpace(r))
        .Distinct()
        .ToArray();

      if (!names.Any())
        context.AddFailure("assignmentReportNameDx", "Report is required");

      if (x.Roles is null || !x.Roles.Any())
        context.AddFailure("assignmentRolesDx", "Role is required");

      if (x.Connections is null || !x.Connections.Any())
        context.AddFailure("assignmentConDx", "Connection is required");

      if (x.Types is null || !x.Types.Any())
        context.AddFailure("assignmentTypeDx", "Type is required");

    });
  }
}
