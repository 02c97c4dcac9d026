// Full screen control for the map: FullScreenControl(map) returns the control's element; a click switches
// the map's div between its own size and the whole window, and back.
function FullScreenControl(map) {
    var control = document.createElement('div');
    control.style.cssText = 'margin:10px;padding:4px 8px;background:#fff;border-radius:2px;box-shadow:0 1px 4px rgba(0,0,0,.3);cursor:pointer;font:12px Arial,sans-serif';
    control.title = 'Full screen';
    control.innerHTML = 'Full screen';
    var div = map.getDiv(), saved = null;
    control.onclick = function () {
        var center = map.getCenter();
        if (saved === null) {
            saved = div.style.cssText;
            div.style.cssText = 'position:fixed;top:0;left:0;width:100%;height:100%;z-index:10000';
            control.innerHTML = 'Exit full screen';
        } else {
            div.style.cssText = saved;
            saved = null;
            control.innerHTML = 'Full screen';
        }
        google.maps.event.trigger(map, 'resize');
        map.setCenter(center);
    };
    return control;
}
