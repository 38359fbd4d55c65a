harbor 720p segment 1
