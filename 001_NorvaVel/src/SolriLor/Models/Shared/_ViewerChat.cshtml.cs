/*
 * Renders a floating chat launcher button and a hidden-style popup with a status area, message
 * list and composer, but only when a view model is present. The whole model is serialized to JSON
 * inside a script element so page script can read its settings, and an antiforgery token is
 * written first. Title, subtitle, placeholder and initial prompt are also placed directly into the
 * markup. Element ids tie the markup to client script.
 */
#pragma warning disable 1591

namespace SolriLor.Models.Shared
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Newtonsoft.Json;

    internal sealed class Views_Shared__ViewerChat : Microsoft.AspNetCore.Mvc.Razor.RazorPage<NorvaVel.Reports.Web.Models.ViewerChatViewModel>
    {
        private static readonly JsonSerializerSettings ConfigJsonSettings = new JsonSerializerSettings
        {
            StringEscapeHandling = StringEscapeHandling.EscapeHtml
        };

        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            // With a null model only the leading newline is written: no token, config or chat
            // markup.
            if (Model != null) {
                Write(Html.AntiForgeryToken());
                WriteLiteral("\t<script id=\"viewerChatConfigDx\" type=\"application/json\">");
                // Html.Raw skips the page's own HTML encoding, so the escaping from
                // ConfigJsonSettings is the only escaping applied to this JSON.
                Write(Html.Raw(JsonConvert.SerializeObject(Model, ConfigJsonSettings)));
                WriteLiteral(@"</script>
	<div id=""viewerChatLauncherDx"" class=""viewer-chat-launcher is-floating"">
		<button type=""button"" id=""viewerChatToggleDx"" class=""viewer-chat-launcher__button"" title=""Ask Beltalor"" aria-label=""Ask Beltalor"">
			<span class=""viewer-chat-launcher__icon"" aria-hidden=""true"">
				<svg viewBox=""0 0 32 32"" focusable=""false"" role=""presentation"">
					<path d=""M11.71,8.25c-1.1,6.12-5.34,10.36-11.47,11.47-.33.06-.33.51,0,.57,6.12,1.1,10.36,5.34,11.47,11.47.06.33.51.33.57,0,1.1-6.12,5.34-10.36,11.47-11.47.33-.06.33-.51,0-.57-6.12-1.1-10.36-5.34-11.47-11.47-.06-.33-.51-.33-.57,0Z""></path>
					<path d=""M23.81.17c-.74,4.08-3.56,6.91-7.64,7.64-.22.04-.22.34,0,.38,4.08.74,6.91,3.56,7.64,7.64.04.22.34.22.38,0,.74-4.08,3.56-6.91,7.64-7.64.22-.04.22-.34,0-.38-4.08-.74-6.91-3.56-7.64-7.64-.04-.22-.34-.22-.38,0Z""></path>
				</svg>
			</span>
		</button>
	</div>
	<div id=""viewerChatPopupDx"" class=""viewer-chat-popup"">
		<div class=""viewer-chat-popup__content"">
			<div class=""viewer-chat-popup__meta"">
				<div class=""viewer-chat-popup__title"">");
                // Write HTML-encodes the value, so a title of "A & B" is emitted as "A &amp; B".
                Write(Model.Title);
                WriteLiteral("</div>\r\n\t\t\t\t<div class=\"viewer-chat-popup__subtitle\">");
                Write(Model.Subtitle);
                WriteLiteral(@"</div>
			</div>
			<div id=""viewerChatStatusDx"" class=""viewer-chat-status"" role=""status"" aria-live=""polite""></div>
			<div id=""viewerChatMessagesDx"" class=""viewer-chat-messages""></div>
			<div class=""viewer-chat-composer"">
				<textarea id=""viewerChatMessageDx"" class=""viewer-chat-composer__input"" rows=""5""");
                // Model.MessagePlaceholder becomes the textarea's placeholder attribute.
                BeginWriteAttribute("placeholder", " placeholder=\"", 1696, "\"", 1735, 1);
                WriteAttributeValue("", 1710, Model.MessagePlaceholder, 1710, 25, false);
                EndWriteAttribute();
                WriteLiteral(">");
                // InitialPrompt is the textarea's starting text, HTML-encoded by Write, so the
                // composer opens pre-filled with it.
                Write(Model.InitialPrompt);
                WriteLiteral(@"</textarea>
				<div class=""viewer-chat-composer__actions"">
					<button type=""button"" id=""viewerChatSendDx"" class=""viewer-chat-composer__button"">Send</button>
				</div>
			</div>
		</div>
	</div>
");
            }
        }
        #pragma warning restore 1998
        /// <summary>
        /// These properties are filled in by the view activation before ExecuteAsync runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// The typed helper supplies both the antiforgery token and Raw used above.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<NorvaVel.Reports.Web.Models.ViewerChatViewModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
