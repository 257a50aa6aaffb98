// Plain stand-in for the studio page script 'map-screenshot.js': the page keeps its own layout and behaviour; nothing is added.
