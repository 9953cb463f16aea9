/*
 * Builds fixed HTML email bodies as strings, one static method per message, each opening with the
 * same greeting and closing with the same sign-off. Link and username slots are left as bracketed
 * tokens that match the three public constants, so a caller can replace them in the returned text.
 * Only DatabaseLimit, ScheduledReportNotification and ApplicationStarted insert values themselves.
 * Nothing here sends mail or keeps state.
 */
using System;
using System.Text;

namespace NorvaVel.Reports.Services.Templates
{
	public class EmailTemplates
	{
		/// <summary>
		/// Each token constant must stay identical to the literal written into the markup below,
		/// because the templates spell the token out rather than referencing the constant.
		/// </summary>
		public const string PasswordResetLink = "[@PasswordResetLink]";

		public const string InvitationLink = "[@InvitationLink]";

		/// <summary>
		/// The token text differs from the constant's name, and what replaces it in ForgotUsername
		/// is the username itself, not a link.
		/// </summary>
		public const string ForgotUsernameLink = "[@ForgotUsername]";


		public static string PasswordReset()
		{
			StringBuilder message = new StringBuilder();
			message.Append("Hello");
			message.Append("<br/><br/>You recently requested a password reset for your <strong>WebReports</strong> account.");
			message.Append($"<br/>Please click the link below to proceed.");
			message.Append("<br/><br/><a href='[@PasswordResetLink]' target='blank'>Reset Password</a>");
			message.Append("<br/><br/>");
			message.Append("<br/><br/>Thank you,");
			message.Append("<br/><strong>WebReports Team </strong>");
			return message.ToString();
		}

		/// <summary>
		/// Differs from Invitation only in wording: it asks the user to log in and view, not to
		/// activate the account and set a password.
		/// </summary>
		public static string InvitationWindows()
		{
			StringBuilder message = new StringBuilder();
			message.Append("Hello");
			message.Append("<br/><br/>Congratulations, you received an invitation to your <strong>WebReports</strong> account.");
			message.Append($"<br/>Please click the link below to login and see WebReports.");
			message.Append("<br/><br/><a href='[@InvitationLink]' target='blank'>View WebReports</a>");
			message.Append("<br/><br/>");
			message.Append("<br/><br/>Thank you,");
			message.Append("<br/><strong>WebReports Team </strong>");
			return message.ToString();
		}

		public static string Invitation()
		{
			StringBuilder message = new StringBuilder();
			message.Append("Hello");
			message.Append("<br/><br/>Congratulations, you received an invitation to activate your <strong>WebReports</strong> account.");
			message.Append($"<br/>Please click the link below to activate your account and set your password.");
			message.Append("<br/><br/><a href='[@InvitationLink]' target='blank'>Activate and set your account</a>");
			message.Append("<br/><br/>");
			message.Append("<br/><br/>Thank you,");
			message.Append("<br/><strong>WebReports Team </strong>");
			return message.ToString();
		}

		public static string ForgotUsername()
		{
			StringBuilder message = new StringBuilder();
			message.Append("Hello");
			message.Append("<br/><br/>You recently requested a reminder for your <strong>WebReports</strong> username.");
			message.Append($"<br/><br/> Username: <strong>[@ForgotUsername]</strong>");
			message.Append("<br/><br/>");
			message.Append("<br/><br/>Thank you,");
			message.Append("<br/><strong>WebReports Team </strong>");
			return message.ToString();
		}

		public static string DatabaseLimit(decimal size, decimal limit)
		{
			StringBuilder message = new StringBuilder();
			message.Append("Hello");
			message.Append("<br/><br/>This is a warning from the WebReports application.");
			message.Append($"<br/>The database has reached the maximum configured limit:");
			// n3 formats with group separators and three decimals in the current culture, e.g.
			// 2.5m gives 2.500 and 1234.5m gives 1,234.500 under an English culture. Both values
			// are printed as GB without conversion, so callers pass gigabytes.
			message.Append($"<br/><br/> Current: <strong>{size.ToString("n3")} GB</strong>");
			message.Append($"<br/>Limit: <strong>{limit.ToString("n3")} GB</strong>");
			message.Append("<br/><br/>");
			message.Append("<br/>Thank you,");
			message.Append("<br/><strong>WebReports Team </strong>");
			return message.ToString();
		}

		public static string ScheduledReportNotification(string text, bool error)
		{
			StringBuilder message = new StringBuilder();
			message.Append("Hello");
			message.Append("<br/><br/>This is an informational notification from WebReports.");
			// error picks between the completion and failure wording; text is the schedule name in
			// both branches and is inserted as given.
			if (!error)
			{
				message.Append($"<br/>Schedule <strong>{text}</strong> has completed.  Please login to WebReports and navigate to the Completed page to access your report.");
			}
			else
			{
				message.Append($"<br/>Error occurred processing schedule <strong>{text}</strong>!");
				message.Append("<br/>Please check the WebReports application logs for more detail.");
			}
			message.Append("<br/><br/>");
			message.Append("<br/>Thank you,");
			message.Append("<br/><strong>WebReports Team </strong>");
			return message.ToString();
		}

		public static string ApplicationStarted(string applicationUrl = null)
		{
			StringBuilder message = new StringBuilder();
			message.Append("Hello");
			message.Append("<br/><br/>This is an informational notification from WebReports.");
			// A null, empty or whitespace URL leaves the URL line out entirely.
			if (!string.IsNullOrWhiteSpace(applicationUrl))
			{
				message.Append($"<br/>URL: <strong>{applicationUrl}</strong>");
			}
			// DateTime.Now is the local server time, formatted with the current culture's default
			// pattern.
			message.Append($"<br/>Application started at : <strong>{DateTime.Now.ToString()}</strong> ");
			message.Append("<br/>Please check the WebReports application logs for more detail.");
			message.Append("<br/><br/>");
			message.Append("<br/>Thank you,");
			message.Append("<br/><strong>WebReports Team </strong>");
			return message.ToString();
		}
	}
}
