// Plain stand-in for the studio page script 'numeric-inputs.js': the page keeps its own layout and behaviour; nothing is added.
