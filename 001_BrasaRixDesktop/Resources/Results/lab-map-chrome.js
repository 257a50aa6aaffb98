// Plain stand-in for the studio page script 'lab-map-chrome.js': the page keeps its own layout and behaviour; nothing is added.
