// Plain stand-in for the studio page script 'pedestrian-studies.js': the page keeps its own layout and behaviour; nothing is added.
