// Plain stand-in for the studio page script 'context-info.js': the page keeps its own layout and behaviour; nothing is added.
