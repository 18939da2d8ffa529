# Stand-in for the client package's uninstaller: registers no uninstall entry.
