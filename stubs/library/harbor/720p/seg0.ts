harbor 720p segment 0
