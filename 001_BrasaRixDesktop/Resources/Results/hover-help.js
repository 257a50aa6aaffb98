// Plain stand-in for the studio page script 'hover-help.js': the page keeps its own layout and behaviour; nothing is added.
