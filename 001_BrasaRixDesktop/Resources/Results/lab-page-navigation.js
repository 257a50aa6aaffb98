// Plain stand-in for the studio page script 'lab-page-navigation.js': the page keeps its own layout and behaviour; nothing is added.
