// Stand-in for the EvteRia front end's BrasaRix configuration: the desktop locator requires it.
window.APP_CONFIG = { product: "BrasaRix" };
