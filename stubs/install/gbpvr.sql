-- Makes the PVR backend stand-in's database gbpvr.mdb (SQLite) with sample data: four channels
-- with listings from a day before start to two weeks after it, recordings in every status and
-- type, two capture sources, a transcode in progress. start.sh puts the install dir for @DIR@.
CREATE TABLE CHANNEL(oid INTEGER PRIMARY KEY, name TEXT, channel_number INTEGER);
CREATE TABLE PROGRAMME(oid INTEGER PRIMARY KEY, name TEXT, sub_title TEXT, description TEXT, start_time TEXT, end_time TEXT,
	channel_oid INTEGER, unique_identifier TEXT, rating TEXT, genres TEXT);
CREATE INDEX programme_time ON PROGRAMME(start_time);
CREATE TABLE genre(genre_name TEXT);
CREATE TABLE RECORDING_SCHEDULE(oid INTEGER PRIMARY KEY, programme_oid INTEGER, rule_oid INTEGER, channel_oid INTEGER, filename TEXT,
	status INTEGER, recording_type INTEGER, quality INTEGER, start_time TEXT, end_time TEXT, keep INTEGER, days INTEGER);
CREATE TABLE TRANSCODE_QUEUE(percentage INTEGER, status INTEGER, scheduled_recording_oid INTEGER);
CREATE TABLE ZAP2IT_EPGSOURCE(capture_source_oid INTEGER);
CREATE TABLE CAPTURE_SOURCE(oid INTEGER PRIMARY KEY, name TEXT, status TEXT);

INSERT INTO CHANNEL VALUES (1, 'Metro One', 2), (2, '5 Drama', 5), (3, 'Cinema Seven', 7), (4, 'Field Sport', 9);

-- The shows each channel runs in turn, in slots of the channel's length (minutes).
CREATE TEMP TABLE SLOT(channel_oid INTEGER, minutes INTEGER);
INSERT INTO SLOT VALUES (1, 60), (2, 30), (3, 120), (4, 90);
CREATE TEMP TABLE SHOW(channel_oid INTEGER, idx INTEGER, name TEXT, sub_title TEXT, description TEXT, rating TEXT, genres TEXT, uid TEXT);
INSERT INTO SHOW VALUES
	(1, 0, 'Evening News', 'Headlines', 'The day''s news and weather.', '', 'News', 'EP000101'),
	(1, 1, 'Garden Hour', 'Winter Beds', 'Planting for the cold months.', 'TV-G', 'Home,Unknown', 'EP000102'),
	(1, 2, 'Quiz Night', '', 'Teams answer questions for a prize.', 'TV-PG', 'Game Show', 'EP000103'),
	(1, 3, 'City Stories', 'The Bridge', 'Documentary about a city and its people.', 'TV-PG', 'Documentary,Drama', 'EP000104'),
	(2, 0, 'Harbour Lights', 'A New Arrival', 'Drama in a fishing town.', 'TV-14', 'Drama', 'EP000201'),
	(2, 1, 'Kitchen Rescue', '', 'A chef saves a failing restaurant.', 'TV-PG', 'Cooking,Reality', 'EP000202'),
	(2, 2, 'Space Cadets', 'Launch Day', 'Cartoon adventures in orbit.', 'TV-Y', 'Animation,Children', 'EP000203'),
	(3, 0, 'The Long Road', '', 'Two brothers cross the country by car.', 'PG', 'Movie,Drama', 'MV000301'),
	(3, 1, 'Night Train', '', 'A thriller on the last train home.', 'R', 'Movie,Thriller', 'MV000302'),
	(4, 0, 'Match of the Week', 'Semi Final', 'Live football.', '', 'Sports', 'EP000401'),
	(4, 1, 'Racing Today', '', 'Highlights from the track.', '', 'Sports', 'EP000402');

WITH RECURSIVE n(i) AS (SELECT 0 UNION ALL SELECT i + 1 FROM n WHERE i < 15 * 48),
base(t) AS (SELECT datetime(strftime('%Y-%m-%d %H:00:00', 'now', 'localtime'), '-1 day'))
INSERT INTO PROGRAMME(name, sub_title, description, start_time, end_time, channel_oid, unique_identifier, rating, genres)
SELECT s.name, s.sub_title, s.description,
	datetime(base.t, '+' || (n.i * l.minutes) || ' minutes'), datetime(base.t, '+' || ((n.i + 1) * l.minutes) || ' minutes'),
	l.channel_oid, CASE WHEN s.uid LIKE 'MV%' THEN s.uid || '.0000' ELSE s.uid || '.' || printf('%04d', n.i) END, s.rating, s.genres
FROM SLOT l JOIN n ON n.i * l.minutes < 15 * 24 * 60, base
JOIN SHOW s ON s.channel_oid = l.channel_oid AND s.idx = n.i % (SELECT count(*) FROM SHOW c WHERE c.channel_oid = l.channel_oid)
ORDER BY 4, l.channel_oid;

INSERT INTO genre SELECT DISTINCT value FROM SHOW, json_each('["' || replace(genres, ',', '","') || '"]') WHERE value <> 'Unknown';

-- Recordings: one in each status, and rules of each repeating type.
CREATE TEMP TABLE PICK(name TEXT, channel_oid INTEGER, time TEXT, status INTEGER, quality INTEGER);
INSERT INTO PICK VALUES ('Evening News', 1, 'past', 2, 0), ('Quiz Night', 1, 'past', 2, 2), (NULL, 2, 'now', 1, 1),
	('The Long Road', 3, 'past', 3, 1), ('Kitchen Rescue', 2, 'past', 6, 1), (NULL, 1, 'next', 0, 1),
	('Match of the Week', 4, 'next', 5, 3);
WITH now(t) AS (SELECT datetime('now', 'localtime')),
found AS (SELECT k.status, k.quality, p.*, row_number() OVER (PARTITION BY k.rowid
		ORDER BY CASE k.time WHEN 'past' THEN -julianday(p.start_time) ELSE julianday(p.start_time) END) AS rank
	FROM PICK k JOIN PROGRAMME p ON p.channel_oid = k.channel_oid AND (k.name IS NULL OR p.name = k.name), now
	WHERE CASE k.time WHEN 'past' THEN p.end_time <= now.t WHEN 'now' THEN p.start_time <= now.t AND p.end_time > now.t ELSE p.start_time > now.t END)
INSERT INTO RECORDING_SCHEDULE(programme_oid, rule_oid, channel_oid, filename, status, recording_type, quality, start_time, end_time, keep, days)
SELECT oid, 0, channel_oid, '@DIR@/Recordings/' || name || '_' || strftime('%Y%m%d_%H%M', start_time) || '.mpg', status, 0, quality, start_time, end_time, 0, 127
FROM found WHERE rank = 1;
INSERT INTO RECORDING_SCHEDULE(programme_oid, rule_oid, channel_oid, filename, status, recording_type, quality, start_time, end_time, keep, days) VALUES
	(NULL, 0, 1, 'Evening News', 4, 1, 1, '2026-01-05 18:00:00', '2026-01-05 19:00:00', 0, 127),
	(NULL, 0, 2, 'Space Cadets', 4, 2, 2, '2026-01-05 07:00:00', '2026-01-05 07:30:00', 5, 62),
	(NULL, 0, 4, 'Racing Today', 4, 3, 0, '2026-01-10 13:30:00', '2026-01-10 15:00:00', 0, 65),
	(NULL, 0, 3, 'Night Train', 4, 4, 4, '2026-01-09 22:00:00', '2026-01-10 00:00:00', 3, 32),
	(NULL, 0, 2, 'Harbour Lights', 4, 5, 1, '2001-01-01 00:00:00', '2001-01-01 00:00:00', 0, 127);

INSERT INTO TRANSCODE_QUEUE SELECT 42, 1, oid FROM RECORDING_SCHEDULE WHERE filename LIKE '%/Quiz Night_%';
INSERT INTO ZAP2IT_EPGSOURCE VALUES (1);
INSERT INTO CAPTURE_SOURCE VALUES (1, 'Tuner 1', 'Idle'), (2, 'Tuner 2', 'Live TV (live1.mpg)'), (3, 'My Source Name', 'Recording Harbour Lights');
