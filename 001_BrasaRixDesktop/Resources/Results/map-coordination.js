// Plain stand-in for the studio page script 'map-coordination.js': the page keeps its own layout and behaviour; nothing is added.
