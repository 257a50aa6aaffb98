// Plain stand-in for the shared map host (SharedLabMapRuntime): appended after the front end's map
// sources and its app.web / app.maps configuration, it publishes that app object once as
// globalThis.brasaRixSharedMapRuntime, which the page's initializer checks so it runs only once.
globalThis.brasaRixSharedMapRuntime = {app};
