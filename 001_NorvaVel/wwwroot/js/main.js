// Shared by the pages that name it (Logs): the View namespace the page scripts add their
// functions to. The logs page keeps its grid handling in its own script.
window.View = window.View || {};
