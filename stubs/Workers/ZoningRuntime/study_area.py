# Stand-in member of the automatic zoning runtime family (ZoningRuntime/study_area.py); the stand-in logic is in run_zoning.py.
