/*
 * Checks that a report query carries a name, view id, connection id, user id and type, and each
 * null value adds its own failure.
 */
using NorvaVel.Reports.Core.Models;
using FluentValidation;

namespace NorvaVel.Reports.Web.Validators;

public class ReportQueryValidator : AbstractValidator<ReportItem>
{
  public ReportQueryValidator()
  {
    // All five checks run independently, so one call can report several failures.
    RuleFor(x => x).Custom((x, context) =>
    {
      if (x.Name is null)
        context.AddFailure("Name", "Report is required");
      if (x.ViewId is null)
        context.AddFailure("Name", "Report Id is required");
      if (x.ConnectionId is null)
        context.AddFailure("Connection", "Connection is required");
      if (x.UserId is null)
        context.AddFailure("UserId", "User is required");
      if (x.Type is null)
        context.AddFailure("Type", "Type is required");
    });
  }
}
