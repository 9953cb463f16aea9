// The viewer chat (Shared/_ViewerChat): opens the chat panel and sends each question with the
// viewer's identifiers to /Visualize/ViewerChat, showing the answer it returns.
$(function () {
    var config = JSON.parse($('#viewerChatConfigDx').text());
    var conversationId = null, messageCount = 0;
    var messages = $('#viewerChatMessagesDx'), status = $('#viewerChatStatusDx');
    var popup = $('#viewerChatPopupDx').hide();

    $('#viewerChatToggleDx').on('click', function () { popup.toggle(); });
    if (!config.Enabled) {
        status.text(config.DisabledReason);
        $('#viewerChatSendDx, #viewerChatMessageDx').prop('disabled', true);
        return;
    }

    $('#viewerChatSendDx').on('click', function () {
        var text = $.trim($('#viewerChatMessageDx').val());
        if (!text) return;
        $('<div class="viewer-chat-message is-user">').text(text).appendTo(messages);
        $('#viewerChatMessageDx').val('');
        status.text('Thinking...');
        $.ajax({
            url: '/Visualize/ViewerChat', type: 'POST', contentType: 'application/json',
            headers: { RequestVerificationToken: $('input[name="__RequestVerificationToken"]').first().val() },
            data: JSON.stringify({
                Id: config.Id, StorageId: config.StorageId, RoleId: config.RoleId, Type: config.Type, InMemory: config.InMemory,
                ViewerType: config.ViewerType, ConversationId: conversationId, MessageCount: messageCount, Message: text
            })
        }).done(function (answer) {
            conversationId = answer.ConversationId;
            messageCount = answer.ConversationReset ? 1 : messageCount + 1;
            $('<div class="viewer-chat-message">').html(answer.HtmlMessage).appendTo(messages);
            status.text('');
        }).fail(function (xhr) {
            status.text(xhr.responseText || 'The question could not be answered.');
        });
    });
});
