// Plain stand-in for the studio page script 'observatory-desktop.js': the page keeps its own layout and behaviour; nothing is added.
