// Plain stand-in for the studio page script 'simulation-lab-icons.js': the page keeps its own layout and behaviour; nothing is added.
