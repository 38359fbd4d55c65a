meadow 360p segment 1
