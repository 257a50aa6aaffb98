// Plain stand-in for the studio page script 'studio-localization.js': the page keeps its own layout and behaviour; nothing is added.
