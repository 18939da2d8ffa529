# Stand-in for the client package's shortcut script: creates no shortcut.
