// Plain stand-in for the studio page script 'application-theme.js': the page keeps its own layout and behaviour; nothing is added.
