harbor 360p segment 0
