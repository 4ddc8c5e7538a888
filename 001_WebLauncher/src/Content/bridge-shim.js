// window.bridge for the launcher's pages: invoke(verb, args) answers with a promise of the
// result, on(event, handler) receives the events the launcher sends.
(function () {
    if (window.bridge || !window.chrome || !window.chrome.webview) return;
    var webview = window.chrome.webview, next = 1, pending = {}, listeners = {};
    webview.addEventListener('message', function (e) {
        var message = e.data;
        if (!message) return;
        if (message.event) {
            (listeners[message.event] || []).slice().forEach(function (handler) { handler(message); });
            return;
        }
        var waiting = pending[message.id];
        if (!waiting) return;
        delete pending[message.id];
        if (message.ok) waiting.resolve(message.result); else waiting.reject(message.error);
    });
    window.bridge = {
        invoke: function (verb, args) {
            return new Promise(function (resolve, reject) {
                var id = next++;
                pending[id] = { resolve: resolve, reject: reject };
                webview.postMessage({ id: id, verb: verb, args: args || {} });
            });
        },
        on: function (name, handler) {
            (listeners[name] = listeners[name] || []).push(handler);
        }
    };
})();
