# Stand-in member of the automatic zoning runtime family (ZoningRuntime/adjacency_candidate.py); the stand-in logic is in run_zoning.py.
