# Stand-in member of the automatic zoning runtime family (ZoningRuntime/refinement.py); the stand-in logic is in run_zoning.py.
