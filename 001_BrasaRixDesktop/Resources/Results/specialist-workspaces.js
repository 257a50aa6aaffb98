// Plain stand-in for the studio page script 'specialist-workspaces.js': the page keeps its own layout and behaviour; nothing is added.
