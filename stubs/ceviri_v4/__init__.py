# Stand-in for the Linesmith app's package: only the version line that the launcher reads.
__version__ = "4.0.0"
