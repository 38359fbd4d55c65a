meadow 720p segment 2
