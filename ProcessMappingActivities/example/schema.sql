-- The table that the host example's SaveRequest step writes the submitted request to.
CREATE TABLE Requests (
    Requester NVARCHAR(50) NOT NULL,
    Amount INT NOT NULL,
    Comment NVARCHAR(200) NULL
);
