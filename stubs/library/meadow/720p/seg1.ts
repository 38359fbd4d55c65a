meadow 720p segment 1
