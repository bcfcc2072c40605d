// Page side of the account web-message bridge, injected by AccountPageSession into every document
// of the account page. window.__flow_account_bridge.call(name, params) posts
// {bridge, id, document, name, params} to the host and resolves with the host's result, or rejects
// with an Error carrying its code. A reply with requestClose is acknowledged with __closeAck under
// the same document and id, which lets the host close the page.
(function () {
    'use strict';
    var webview = window.chrome && window.chrome.webview;
    if (!webview || window.__flow_account_bridge) return;
    var documentId = Date.now().toString(36) + Math.random().toString(36).slice(2);
    var nextId = 0;
    var pending = {};

    function post(id, name, params) {
        webview.postMessage({ bridge: 'flow-account', id: id, document: documentId, name: name, params: params || {} });
    }

    function call(name, params) {
        return new Promise(function (resolve, reject) {
            var id = String(++nextId);
            pending[id] = { resolve: resolve, reject: reject };
            post(id, name, params);
        });
    }

    webview.addEventListener('message', function (event) {
        var message = event.data;
        if (!message || message.bridge !== 'flow-account' || message.document !== documentId) return;
        var entry = pending[message.id];
        if (!entry) return;
        delete pending[message.id];
        if (message.success) {
            entry.resolve(message.result);
        } else {
            // A refused frame origin answers under error, other failures under result.
            var failure = message.error || message.result;
            var error = new Error((failure && failure.message) || 'Bridge request failed');
            error.code = failure && failure.code;
            entry.reject(error);
        }
        if (message.requestClose) post(message.id, '__closeAck');
    });

    function notify(type, detail) {
        window.dispatchEvent(new CustomEvent(type, { detail: detail }));
    }

    // Called by the host after a theme change and after each load.
    window.__flow_account_update_theme = function () {
        var dark = !!(window.matchMedia && window.matchMedia('(prefers-color-scheme: dark)').matches);
        if (document.documentElement) document.documentElement.setAttribute('data-theme', dark ? 'dark' : 'light');
        notify('flow-account-theme', { dark: dark });
    };

    // Called by the host whenever the page's source changes.
    window.__flow_account_update_layout = function () {
        notify('flow-account-layout', { width: window.innerWidth, height: window.innerHeight });
    };

    window.__flow_account_bridge = {
        aid: __ACCOUNT_AID__,
        call: call,
        getMetadata: function () { return call('getMetadata'); },
        setModalStyle: function (style) { return call('setModalStyle', style); },
        request: function (options) { return call('request', options); },
        signRequest: function (options) { return call('signRequest', options); },
        openUrlInBrowser: function (url) { return call('openUrlInBrowser', { url: url }); },
        closeModal: function () { return call('closeModal'); }
    };
})();
