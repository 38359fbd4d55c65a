meadow 360p segment 0
