meadow 720p segment 0
