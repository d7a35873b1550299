// window.CS: the functions that the item scripts of the visualization page call (VisualizationFragment).
// Taps, entered values and buttons go to the app through the interface "Android" (JS2CS);
// ImageCanvas calls setValue when a shown value changes.
window.CS = (function () {
    function item(key) { return document.getElementById('item_' + key); }
    function here() { return document.currentScript.parentNode; }
    function onClick(element, handler) { if (element) { element.style.cursor = 'pointer'; element.addEventListener('click', handler); } }
    function enterValue(key) { onClick(item(key), function () { var value = window.prompt(''); if (value !== null) Android.setValue(String(key), value); }); }
    function press(key) { onClick(item(key), function () { Android.pressButton(String(key)); }); }
    var port = null;
    return {
        triggerPortViewClicked: function (name, modulAssignment) { port = name + modulAssignment; },
        makeControlInteractive: function (key) { var element = item(key); if (element && port) element.setAttribute('data-port', port); port = null; },
        makeControlInteractiveAnalogInputSlider: enterValue,
        makeControlInteractiveWertUeberschreiben: enterValue,
        makeControlInteractiveManualTextEntry: enterValue,
        makeControlInteractiveExternalPortChange: enterValue,
        makeControlInteractiveIndicator: press,
        makeControlInteractivePresenterSelectEvent: press,
        makeControlInteractivePressButton: press,
        makeControlInteractivePressButtonSvg: press,
        makeControlInteractiveMotionSensor: press,
        makeControlInteractiveForward: function (key) { var element = item(key); if (element) element.style.pointerEvents = 'none'; },
        makeControlInteractiveSystemMenu: function () { onClick(here(), function () { Android.openSystemMenu(); }); },
        makeControlInteractiveHyperlink: function (url) { onClick(here(), function () { window.open(url); }); },
        makeControlInteractiveBlock: function (blockId) { onClick(here(), function () { Android.showBlock(String(blockId)); }); },
        setValue: function (key, text) { var element = document.getElementById('value_' + key); if (element) element.textContent = text; }
    };
})();
