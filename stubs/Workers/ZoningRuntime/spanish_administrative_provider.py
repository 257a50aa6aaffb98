# Stand-in member of the automatic zoning runtime family (ZoningRuntime/spanish_administrative_provider.py); the stand-in logic is in run_zoning.py.
