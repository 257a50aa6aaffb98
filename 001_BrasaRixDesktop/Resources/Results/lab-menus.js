// Plain stand-in for the studio page script 'lab-menus.js': the page keeps its own layout and behaviour; nothing is added.
