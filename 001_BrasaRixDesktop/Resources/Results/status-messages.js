// Plain stand-in for the studio page script 'status-messages.js': the page keeps its own layout and behaviour; nothing is added.
