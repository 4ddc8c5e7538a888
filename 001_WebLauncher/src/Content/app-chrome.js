// The frameless window's chrome for any page: press on [data-app-drag] to move the window,
// click [data-app-minimize] or [data-app-close] to minimize or close it.
(function () {
    function act(verb) { if (window.bridge) window.bridge.invoke(verb); }
    document.addEventListener('mousedown', function (e) {
        if (e.button === 0 && e.target.closest && e.target.closest('[data-app-drag]')) act('window/drag');
    });
    document.addEventListener('click', function (e) {
        if (!e.target.closest) return;
        if (e.target.closest('[data-app-minimize]')) act('window/minimize');
        else if (e.target.closest('[data-app-close]')) act('window/close');
    });
})();
