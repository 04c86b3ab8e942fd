-- Makes zapdb.mdb (SQLite), the extra listings data, for the programmes of gbpvr.mdb: repeats,
-- air dates, movie years and star ratings, cast and crew. Run in the install dir, after gbpvr.sql.
ATTACH 'gbpvr.mdb' AS g;
CREATE TABLE Schedule(scheduleid TEXT, repeat INTEGER);
CREATE TABLE Genre(program_id TEXT, class TEXT);
CREATE TABLE ProgramData(program_id TEXT, year_released INTEGER, air_date TEXT, star_rating TEXT);
CREATE TABLE Crew(program_id TEXT, givenname TEXT, surname TEXT, role INTEGER);

INSERT INTO Schedule SELECT DISTINCT unique_identifier, CASE WHEN unique_identifier LIKE 'EP%' THEN (oid % 2) ELSE 0 END FROM g.PROGRAMME;
INSERT INTO Genre SELECT DISTINCT unique_identifier, CASE WHEN unique_identifier LIKE 'MV%' THEN 'Movie' ELSE 'Series' END FROM g.PROGRAMME;
INSERT INTO ProgramData SELECT DISTINCT unique_identifier,
	CASE name WHEN 'The Long Road' THEN 1998 WHEN 'Night Train' THEN 2004 ELSE 0 END,
	CASE WHEN unique_identifier LIKE 'MV%' OR name = 'Quiz Night' THEN 'none' ELSE '2019-03-' || printf('%02d', 1 + oid % 28) END,
	CASE name WHEN 'The Long Road' THEN '***+' WHEN 'Night Train' THEN '**' ELSE 'none' END
FROM g.PROGRAMME;

CREATE TEMP TABLE PEOPLE(name TEXT, givenname TEXT, surname TEXT, role INTEGER);
INSERT INTO PEOPLE VALUES
	('The Long Road', 'Anna', 'Berg', 1), ('The Long Road', 'Tom', 'Hale', 1), ('The Long Road', 'Lena', 'Ostrova', 1),
	('The Long Road', 'Marc', 'Delmar', 2), ('The Long Road', 'Ruth', 'Iles', 3), ('The Long Road', 'Ben', 'Okafor', 4),
	('The Long Road', 'Iris', 'Vance', 5),
	('Harbour Lights', 'Claire', 'Moss', 1), ('Harbour Lights', 'Owen', 'Price', 1), ('Harbour Lights', 'Sam', 'Rey', 6),
	('Harbour Lights', 'Jo', 'Quill', 4),
	('Quiz Night', 'Dev', 'Patel', 7);
INSERT INTO Crew SELECT DISTINCT p.unique_identifier, c.givenname, c.surname, c.role FROM g.PROGRAMME p JOIN PEOPLE c ON c.name = p.name;
